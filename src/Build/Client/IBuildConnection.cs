using System;
using System.Threading;
using System.Threading.Tasks;


namespace Xamarin.Messaging.Build.Client
{
	/// <summary>
	/// Connection from the build tasks to a remote build host. Both ConnectAsync overloads default
	/// tcpPort to 0 and startBroker and developerMode to false, and complete with a bool rather
	/// than a connection object.
	/// </summary>
	public interface IBuildConnection
	{
		/// <summary>
		/// Raised when the connection drops; IsConnected and CanReConnect can be read from the
		/// handler.
		/// </summary>
		event EventHandler Disconnected;
		string SessionId { get; }
		bool IsConnected { get; }
		bool IsCancelled { get; }
		bool CanReConnect { get; }
		bool GenerateCache { get; set; }
		CancellationToken CancellationToken { get; }
		IBuildClient Client { get; }
		bool IsBuildAgentRunning ();

		/// <summary>
		/// Connect to the specified remote address using password authentication, optionally starting a broker, providing an open TCP port to accept incoming connections and activating the project's developer mode.
		/// </summary>
		/// <param name="address">Remote host address</param>
		/// <param name="sshPort">SSH port</param>
		/// <param name="user">Authentication username</param>
		/// <param name="password">Authentication password</param>
		/// <param name="agentsDir">Working directory where the agent will be searched</param>
		/// <param name="tcpPort">Bind port to connection to MQTT broker</param>
		/// <param name="startBroker">Start an instance of the MQTT broker on the server</param>
		/// <param name="developerMode">Allow debugging session</param>
		Task<bool> ConnectAsync (string address, int sshPort, string user, string password, string agentsDir, int tcpPort = 0, bool startBroker = false, bool developerMode = false);

		/// <summary>
		/// Connect to the specified remote address using pass phrase key authentication, optionally starting a broker, providing an open TCP port to accept incoming connections and activating the project's developer mode.
		/// </summary>
		/// <param name="address">Remote host address</param>
		/// <param name="sshPort">SSH port</param>
		/// <param name="user">Autjentication username</param>
		/// <param name="privateKeyFile">Private key file path</param>
		/// <param name="passPhrase">Pass phrase for the private key</param>
		/// <param name="agentsDir">Working directory where the agent will be searched</param>
		/// <param name="tcpPort">Bind port to connection to MQTT broker</param>
		/// <param name="startBroker">Start an instance of the MQTT broker on the server</param>
		/// <param name="developerMode">Allow debugging session</param>
		Task<bool> ConnectAsync (string address, int sshPort, string user, string privateKeyFile, string passPhrase,
			string agentsDir, int tcpPort = 0, bool startBroker = false, bool developerMode = false);
		/// <summary>
		/// Completes with a bool like ConnectAsync; check CanReConnect before calling.
		/// </summary>
		Task<bool> ReConnectAsync ();
		Task DisconnectAsync ();
	}
}
