using System.ComponentModel.Composition;

// ReSharper disable once CheckNamespace

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// SSH service.
	/// </summary>
	[Export (typeof (ISshService))]
	[PartCreationPolicy (CreationPolicy.NonShared)]
	public class SshService : ISshService
	{
		/// <summary>
		/// The messaging connection.
		/// </summary>
		private SshMessagingConnection connection;

		/// <summary>
		/// The commands.
		/// </summary>
		private ISshCommands commands;

		private ISshInformationProvider informationProvider;

		/// <summary>
		/// Gets a value indicating whether this instance is connected.
		/// </summary>
		/// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
		public bool IsConnected
		{
			get
			{
				// Reports false until Initialize supplies a connection, and also while that
				// connection has no SSH client.
				if (connection != null && connection.SshClient != null)
                    return connection.SshClient.IsConnected;
                return false;
            }
		}

		/// <summary>
		/// Gets the SSH commands.
		/// </summary>
		/// <value>The SSH commands.</value>
		public ISshCommands Commands => 
			commands;

		/// <summary>
		/// Gets the SCP client.
		/// </summary>
		/// <value>The scp.</value>
		public IMessagingScpClient Scp => connection?.ScpClient;

		/// <summary>
		/// Like Commands and Scp, this is null until Initialize runs. With the NonShared policy,
		/// each import gets its own instance that must be initialized separately.
		/// </summary>
		public ISshInformationProvider InformationProvider => informationProvider;

		/// <summary>
		/// Initializes the specified connection, commands and informationProvider.
		/// </summary>
		/// <param name="connection">The connection.</param>
		/// <param name="commands">The commands.</param>
		/// <param name="informationProvider">The provided credentials and data.</param>
		public void Initialize (SshMessagingConnection connection, ISshCommands commands, ISshInformationProvider informationProvider)
		{
			// Calling this again replaces all three references. Nothing here disposes the previous
			// connection.
			this.connection = connection;
			this.commands = commands;
			this.informationProvider = informationProvider;
		}
	}
}
