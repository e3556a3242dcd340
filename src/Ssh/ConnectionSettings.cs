/*
 * Mutable set of connection options, with defaults assigned in the constructor and a
 * property-by-property copy made by Clone.
 */
namespace Xamarin.Messaging.Ssh
{
	using System;

	public class ConnectionSettings : ICloneable
	{
		/// <summary>
		/// TcpPort, ClientIdPrefix and ZipsPath keep their type defaults: zero for the port and
		/// null for the two strings.
		/// </summary>
		public ConnectionSettings ()
		{
			ConnectSsh = true;
			ConnectMqtt = true;
			SshPort = MessagingContext.SSHDefaultPort;
			// The default range is 50000 to 60000; no check here keeps MinPortRange below
			// MaxPortRange.
			MinPortRange = 50000;
			MaxPortRange = 60000;
			StartProcessTimeoutSecs = 60;
			StartBroker = true;
			ReconnectAutomatically = true;
			ReconnectMaxAttempts = 3;
			RestartAgentsAutomatically = true;
			RestartAgentsMaxAttempts = 3;
			KeepAliveEnabled = false;
			DeveloperMode = true;
		}

		/// <summary>
		/// True only when SSH is off and MQTT is on; with the defaults, where both are true, it is
		/// false.
		/// </summary>
		public bool ConnectLocal => !ConnectSsh && ConnectMqtt;

		public bool ConnectSsh { get; set; }

		public bool ConnectMqtt { get; set; }

		public int SshPort { get; set; }

		public int TcpPort { get; set; }

		public int MinPortRange { get; set; }

		public int MaxPortRange { get; set; }

		public string? ClientIdPrefix { get; set; }

		public int StartProcessTimeoutSecs { get; set; }

		public bool StartBroker { get; set; }

		public bool ReconnectAutomatically { get; set; }

		public int ReconnectMaxAttempts { get; set; }

		public bool RestartAgentsAutomatically { get; set; }

		public int RestartAgentsMaxAttempts { get; set; }

		public string? ZipsPath { get; set; }

		public bool KeepAliveEnabled { get; set; }

		public bool DeveloperMode { get; set; }

		/// <summary>
		/// Copies each of the sixteen settable properties into a new instance. ConnectLocal needs
		/// no copy because it is computed from ConnectSsh and ConnectMqtt. The string properties
		/// share the same immutable instances.
		/// </summary>
		public object Clone () => new ConnectionSettings {
			ConnectSsh = this.ConnectSsh,
			ConnectMqtt = this.ConnectMqtt,
			SshPort = this.SshPort,
			TcpPort = this.TcpPort,
			MinPortRange = this.MinPortRange,
			MaxPortRange = this.MaxPortRange,
			ClientIdPrefix = this.ClientIdPrefix,
			StartProcessTimeoutSecs = this.StartProcessTimeoutSecs,
			StartBroker = this.StartBroker,
			ReconnectAutomatically = this.ReconnectAutomatically,
			ReconnectMaxAttempts = this.ReconnectMaxAttempts,
			RestartAgentsAutomatically = this.RestartAgentsAutomatically,
			RestartAgentsMaxAttempts = this.RestartAgentsMaxAttempts,
			ZipsPath = this.ZipsPath,
			KeepAliveEnabled = this.KeepAliveEnabled,
			DeveloperMode = this.DeveloperMode
		};
	}
}
