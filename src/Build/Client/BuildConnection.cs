/*
 * Keeps one build session's connection to a remote messaging service and the build agent behind
 * it. The static GetAsync looks up the connection for a session among the MSBuild engine's
 * registered task objects, creates and registers it if absent, and reconnects it with the stored
 * credentials when it has dropped. The public ConnectAsync overloads store credentials, take the
 * per-instance connection lock and pass a connect delegate to a private ConnectAsync. That method
 * builds ConnectionSettings, connects with retries, registers a broker cancel handler and then
 * starts the agent, also with retries. A broker cancel message or the static CancelAsync marks the
 * connection cancelled and disconnects it, which raises Disconnected.
 */
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Build.Framework;
using System.Diagnostics;
using System.Security.Cryptography;

using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Build.Contracts;
using Xamarin.Messaging.Build.Client.Properties;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Ssh;

namespace Xamarin.Messaging.Build.Client
{
	public class BuildConnection : IBuildConnection
	{
		private static readonly ITracer tracer = Tracer.Get<BuildConnection>();
		/// <summary>
		/// Static, so GetAsync and the static CancelAsync are serialized across every session, not
		/// only within one.
		/// </summary>
		private static readonly AsyncLock asyncLock = new AsyncLock();
		/// <summary>
		/// Serializes the public ConnectAsync overloads on this instance; the private ConnectAsync
		/// relies on it being held.
		/// </summary>
		private readonly AsyncLock asyncConnectionLock = new AsyncLock();
		/// <summary>
		/// Held only around the actual connect delegate and the agent start call, never during the
		/// retry delay.
		/// </summary>
		private readonly AsyncLock asyncOperationLock = new AsyncLock();

		private AgentMonitor agentMonitor;

		/// <summary>
		/// Kept for ReConnectAsync; an empty password makes it take the key-based overload instead.
		/// </summary>
		private string password;
		private string privateKeyFile;
		private string passPhrase;

		private bool startBroker;
		private bool developerMode;

		/// <summary>
		/// Both counters reset to 0 on success and are never reset on a final failure, so a later
		/// first attempt that fails stops at once.
		/// </summary>
		private int reconnectAttempts;
		private int restartAgentAttempts;

		/// <summary>
		/// Private; instances are created only by GetAsync, which also registers them with the
		/// build engine.
		/// </summary>
		private BuildConnection(string sessionId)
		{
			this.SessionId = sessionId;
			this.Client = new BuildClient(this, new MessagingService());
			this.agentMonitor = new AgentMonitor(BuildAgentInfo.Instance, this.Client.MessagingService);
		}

		public event EventHandler Disconnected;

		public string SessionId { get; }

		/// <summary>
		/// True only when the transport is connected and the build agent reports Starting or
		/// Running.
		/// </summary>
		public bool IsConnected =>
			this.Client.MessagingService.IsConnected && IsBuildAgentRunning();

		public bool IsCancelled { get; private set; }

		/// <summary>
		/// Needs the address, both ports and the user already recorded by the messaging service, so
		/// it stays false until one connect has set them.
		/// </summary>
		public bool CanReConnect => !IsCancelled
										&& !string.IsNullOrEmpty(this.Client.MessagingService.Address)
										&& this.Client.MessagingService.Settings.SshPort > 0
										&& this.Client.MessagingService.Settings.TcpPort > 0
										&& !string.IsNullOrEmpty(this.Client.MessagingService.User);

		public bool GenerateCache { get; set; }

		/// <summary>
		/// Comes from the agent monitor, which DisconnectAsync cancels when the service is already
		/// disconnected.
		/// </summary>
		public CancellationToken CancellationToken => agentMonitor.CancellationToken;

		public IBuildClient Client { get; }


		public bool IsBuildAgentRunning()
		{
			var status = GetBuildAgentStatus();
			return status == AgentStatus.Starting
					|| status == AgentStatus.Running;
		}

		/// <summary>
		/// IsConnected is checked before and again inside the lock, so callers that waited while
		/// another caller connected return true without reconnecting.
		/// </summary>
		public async Task<bool> ConnectAsync(string address, int sshPort, string user, string password, string agentsDir, int tcpPort = 0, bool startBroker = false, bool developerMode = false)
		{
			if (this.IsConnected)
			{
				return true;
			}

			using (await this.asyncConnectionLock.LockAsync().ConfigureAwait(false))
			{
				if (this.IsConnected)
				{
					return true;
				}

				tracer.Verbose(Resources.BuildConnection_Connect_Password);
				this.password = password;

				return await ConnectAsync(address, sshPort, tcpPort, user, agentsDir,
						settings => this.Client.MessagingService.ConnectAsync(address, user, password, settings, CancellationToken.None), startBroker, developerMode).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// The SSH provider depends on which values are set: no key file gives the default
		/// provider, a key file alone gives a custom provider, and a key file with a pass phrase
		/// passes the phrase as a secure string.
		/// </summary>
		public async Task<bool> ConnectAsync(string address, int sshPort, string user, string privateKeyFile, string passPhrase, string agentsDir, int tcpPort = 0, bool startBroker = false, bool developerMode = false)
		{
			if (this.IsConnected)
			{
				return true;
			}

			using (await this.asyncConnectionLock.LockAsync().ConfigureAwait(false))
			{
				if (this.IsConnected)
				{
					return true;
				}

				tracer.Verbose(Resources.BuildConnection_Connect_Ssh);
				this.privateKeyFile = privateKeyFile;
				this.passPhrase = passPhrase;

				ISshInformationProvider sshInformationProvider = null;

				if (string.IsNullOrEmpty(privateKeyFile))
					sshInformationProvider = new DefaultSshInformationProvider();
				else if (string.IsNullOrEmpty(passPhrase))
					sshInformationProvider = new CustomSshInformationProvider(privateKeyFile);
				else
					sshInformationProvider = new CustomSshInformationProvider(privateKeyFile, passPhrase.ToSecureString());

				return await ConnectAsync(address, sshPort, tcpPort, user, agentsDir,
						settings => this.Client.MessagingService.ConnectAsync(address, user, sshInformationProvider, settings, CancellationToken.None), startBroker, developerMode).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Reuses the address, ports, user and ZipsPath held by the messaging service; agentsDir
		/// was saved as ZipsPath, so it comes back unchanged.
		/// </summary>
		public async Task<bool> ReConnectAsync()
		{
			if (!this.CanReConnect)
			{
				tracer.Verbose(Resources.BuildConnection_ReConnect_NoInformation);
				return false;
			}
			tracer.Verbose(Resources.BuildConnection_ReConnect_Starting, this.Client.MessagingService.Address);

			// With no stored password the key overload runs with the stored key file and pass
			// phrase; if both are empty it falls back to the default SSH provider.
			if (string.IsNullOrEmpty(this.password))
				return await
						ConnectAsync(this.Client.MessagingService.Address, this.Client.MessagingService.Settings.SshPort, this.Client.MessagingService.User, this.privateKeyFile, this.passPhrase, this.Client.MessagingService.Settings.ZipsPath, this.Client.MessagingService.Settings.TcpPort, this.startBroker, this.developerMode).ConfigureAwait(false);

			return await
					ConnectAsync(this.Client.MessagingService.Address,
							this.Client.MessagingService.Settings.SshPort,
							this.Client.MessagingService.User,
							this.password,
							this.Client.MessagingService.Settings.ZipsPath,
							this.Client.MessagingService.Settings.TcpPort, 
							this.startBroker, this.developerMode)
						.ConfigureAwait(false);
		}

		/// <summary>
		/// Disconnected is raised whether the service was connected or not.
		/// </summary>
		public async Task DisconnectAsync()
		{
			if (this.Client.MessagingService.IsConnected)
			{
				tracer.Verbose(Resources.BuildConnection_Disconnecting);
				await this.Client.MessagingService.DisconnectAsync().ConfigureAwait(false);
			}

			// Stop the agent monitor
			else
			{
				agentMonitor.Cancel();
			}
			this.Disconnected?.Invoke(this, EventArgs.Empty);
		}

		// NOTE: **asyncConnectionLock** must be entered before this method is called, being responsible for the synchronization (see ConnectAsync)
		private async Task<bool> ConnectAsync(string address, int sshPort, int tcpPort, string user, string agentsDir, Func<ConnectionSettings, Task<ConnectionResult>> connectionAsyncDelegate, bool startBroker = false, bool developerMode = false)
		{
			// Stored for ReConnectAsync; clearing IsCancelled lets an explicit connect revive a
			// cancelled connection.
			this.startBroker = startBroker;
			this.developerMode = developerMode;
			this.IsCancelled = false;

			address = IPEndPointParser.GetAddressOrHost(address);

			// Same host, ports and user on a live transport only refreshes agent statuses, so the
			// cancel handler and parent-process watch are not added again.
			if (this.Client.MessagingService.IsConnected &&
				address == this.Client.MessagingService.Address &&
				sshPort == this.Client.MessagingService.Settings.SshPort &&
				tcpPort == this.Client.MessagingService.Settings.TcpPort &&
				user == this.Client.MessagingService.User)
			{
				tracer.Verbose(Resources.BuildConnection_Connect_AlreadyConnected, address);

				await this.Client.MessagingService.RefreshAgentsStatusAsync().ConfigureAwait(false);
			}
			else
			{
				// The client id prefix joins "build" with the session id, e.g. session "abc" gives
				// "buildabc".
				var settings = new ConnectionSettings
				{
					ClientIdPrefix = "build" + this.SessionId,
					SshPort = sshPort,
					TcpPort = tcpPort,
					StartBroker = startBroker,
					DeveloperMode = developerMode,
					ZipsPath = agentsDir
				};

				// On a failed connect the agent is not started and no handler is registered.
				if (!await ConnectAsync(settings, connectionAsyncDelegate).ConfigureAwait(false))
				{
					return false;
				}

				// Cancel broker message
				await this.Client.MessagingService.RegisterHandlerAsync(
					new DefaultHandler<CancelBuildMessage>(async message =>
					{
						// A broker CancelBuildMessage cancels this connection by marking it
						// cancelled and disconnecting.
						tracer.Verbose(Resources.BuildConnection_Cancelling);
						await CancelAsync().ConfigureAwait(false);
					}))
						.ConfigureAwait(false);

				MonitorParentProcess();
			}

			// Process
			return await StartBuildAgentAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Retries by recursion. With ReconnectMaxAttempts 3, failures raise the counter to 1, 2, 3
		/// and 4, and the check 4 &gt; 3 stops it, so there are four attempts in all: the first
		/// plus three retries.
		/// </summary>
		private async Task<bool> ConnectAsync(ConnectionSettings settings, Func<ConnectionSettings, Task<ConnectionResult>> connectionAsyncDelegate, bool retrying = false)
		{
			// When automatic reconnects are off, only the first attempt runs.
			if (retrying && !settings.ReconnectAutomatically)
			{
				tracer.Verbose(Resources.BuildConnection_Connect_RetryNotAllowed);
				return false;
			}

			if (retrying && this.reconnectAttempts > settings.ReconnectMaxAttempts)
			{
				tracer.Verbose(Resources.BuildConnection_Connect_RetriesExceeded, settings.ReconnectMaxAttempts);
				return false;
			}

			ConnectionResult connectionResult = null;

			using (await this.asyncOperationLock.LockAsync().ConfigureAwait(false))
			{
				tracer.Verbose(Resources.BuildConnection_Connect_Starting);
				connectionResult = await connectionAsyncDelegate(settings).ConfigureAwait(false);
			}

			if (connectionResult.IsConnected)
			{
				tracer.Verbose(Resources.BuildConnection_Connect_Connected);
				this.reconnectAttempts = 0;
				return true;
			}

			// Falls back to a resource text when the result carries no message.
			var errorMessage = connectionResult.Message ?? Resources.BuildConnection_Connect_NoErrorDetails;
			var sourceException = connectionResult.ErrorInfo?.SourceException;


			if (sourceException == null)
				tracer.Verbose(Resources.BuildConnection_Connect_Error, errorMessage);
			else
				tracer.Verbose(sourceException, Resources.BuildConnection_Connect_Error, errorMessage);

			tracer.Verbose(Resources.BuildConnection_Connect_Retrying);
			this.reconnectAttempts++;

			// The delay runs outside the operation lock, so other operations can proceed
			// meanwhile.
			await Task.Delay(3000).ConfigureAwait(false); // Wait (3 secs) before reconnecting

			return await ConnectAsync(settings, connectionAsyncDelegate, true).ConfigureAwait(false);
		}

		/// <summary>
		/// Same retry scheme as connecting, limited by RestartAgentsAutomatically and
		/// RestartAgentsMaxAttempts, but with no delay between attempts.
		/// </summary>
		private async Task<bool> StartBuildAgentAsync(bool retrying = false)
		{
			tracer.Verbose(Resources.BuildConnection_Agent_Trying, BuildAgentInfo.Instance.ClientId);

			if (this.IsBuildAgentRunning())
			{
				tracer.Verbose(Resources.BuildConnection_Agent_AlreadyRunning);
				return true;
			}

			if (retrying && !this.Client.MessagingService.Settings.RestartAgentsAutomatically)
			{
				tracer.Verbose(Resources.BuildConnection_Agent_RetryNotAllowed);
				return false;
			}

			if (retrying && this.restartAgentAttempts > this.Client.MessagingService.Settings.RestartAgentsMaxAttempts)
			{
				tracer.Verbose(Resources.BuildConnection_Agent_RetriesExceeded, this.Client.MessagingService.Settings.RestartAgentsMaxAttempts);
				return false;
			}

			AgentResult agentResult = null;
			using (await this.asyncOperationLock.LockAsync().ConfigureAwait(false))
			{
				// Checked again under the lock because another caller may have started the agent
				// while this one waited.
				if (this.IsBuildAgentRunning())
				{
					tracer.Verbose(Resources.BuildConnection_Agent_AlreadyRunning);
					return true;
				}

				tracer.Verbose(Resources.BuildConnection_Agent_Starting);
				agentResult = await this.Client.MessagingService
									.StartAgentAsync(BuildAgentInfo.Instance).ConfigureAwait(false);
			}

			if (agentResult.Started)
			{
				tracer.Verbose(Resources.BuildConnection_Agent_Started);
				this.restartAgentAttempts = 0;
				return true;
			}

			var errorMessage = agentResult.Message ?? Resources.BuildConnection_Agent_NoErrorDetails;
			var sourceException = agentResult.ErrorInfo?.SourceException;


			if (sourceException == null)
				tracer.Verbose(Resources.BuildConnection_Agent_Error, errorMessage);
			else
				tracer.Verbose(sourceException, Resources.BuildConnection_Agent_Error, errorMessage);

			tracer.Verbose(Resources.BuildConnection_Agent_Retrying);
			this.restartAgentAttempts++;

			return await StartBuildAgentAsync(true).ConfigureAwait(false);
		}

		/// <summary>
		/// Status is read for the shared BuildAgentInfo.Instance, so every connection asks about
		/// the same agent description.
		/// </summary>
		private AgentStatus GetBuildAgentStatus() => this.Client.MessagingService.GetAgentStatus(BuildAgentInfo.Instance);

		private async Task CancelAsync()
		{
			// Set before disconnecting so CanReConnect is already false and GetAsync will not
			// reconnect this connection.
			this.IsCancelled = true;
			await DisconnectAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Acts only when a parent process id is present and parses as an integer, and only if that
		/// process is Visual Studio.
		/// </summary>
		private void MonitorParentProcess()
		{
			if (!MessagingBuildContext.HasParentProcess
				|| !int.TryParse(MessagingContext.GetParentProcess(), out int parentProcessId))
			{
				return;
			}

			try
			{
				var process = Process.GetProcessById(parentProcessId);

				if (!process.IsVisualStudio())
				{
					return;
				}

				process.EnableRaisingEvents = true;
				// Ends this whole process with exit code 0 when the parent exits.
				process.Exited += (_, __) => Environment.Exit(0); // Exit if VS terminates
			}
			catch (Exception ex)
			{
				// Failures such as the parent having already exited are only logged as warnings,
				// and the connect goes on.
				tracer.Warn(ex, Resources.BuildConnection_ParentProcess_Error);
			}
		}

		/// <summary>
		/// Hashes the path, so the same path always yields the same session id and builds of it
		/// share one connection.
		/// </summary>
		public static string GetSessionId(string path)
		{
			using (HashAlgorithm algorithm = Hash.GetAlgorithm())
			{
				string sessionId = algorithm.ComputeHashAsString(path);
				tracer.Verbose(Resources.BuildConnection_SessionId_Created, sessionId, path);
				return sessionId;
			}
		}

		/// <summary>
		/// Returns the connection even when the reconnect fails; callers must check IsConnected
		/// themselves.
		/// </summary>
		public static async Task<IBuildConnection> GetAsync(string sessionId, IBuildEngine4 engine)
		{
			using (await asyncLock.LockAsync().ConfigureAwait(false))
			{
				var lifetime = GetConnectionLifetime();
				var connectionKey = GetConnectionKey(sessionId);

				tracer.Verbose(Resources.BuildConnection_Retrieving, sessionId, connectionKey, lifetime);
				var buildConnection = engine.GetRegisteredTaskObject(connectionKey, lifetime) as IBuildConnection;
				if (buildConnection == null)
				{
					tracer.Verbose(Resources.BuildConnection_Register, sessionId, connectionKey, lifetime);
					buildConnection = new BuildConnection(sessionId);
					// The final argument lets the engine collect the object early.
					engine.RegisterTaskObject(connectionKey, buildConnection, lifetime, true);
				}

				if (!buildConnection.IsConnected && buildConnection.CanReConnect)
				{
					await buildConnection.ReConnectAsync().ConfigureAwait(false);
				}

				if (!buildConnection.IsConnected)
					tracer.Verbose(Resources.BuildConnection_Inactive, sessionId);

				return buildConnection;
			}
		}

		/// <summary>
		/// Does nothing when no connection is registered for the session.
		/// </summary>
		public static async Task CancelAsync(string sessionId, IBuildEngine4 engine)
		{
			using (await asyncLock.LockAsync().ConfigureAwait(false))
			{
				var lifetime = GetConnectionLifetime();
				var connectionKey = GetConnectionKey(sessionId);

				var connection = engine.GetRegisteredTaskObject(connectionKey, lifetime) as BuildConnection;
				if (connection == null)
				{
					return;
				}

				tracer.Verbose(Resources.BuildConnection_Cancel, sessionId, connectionKey, lifetime);
				await connection.CancelAsync().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// With a parent process the connection lives for the AppDomain, otherwise only for one
		/// build.
		/// </summary>
		private static RegisteredTaskObjectLifetime GetConnectionLifetime() =>
			MessagingBuildContext.HasParentProcess
				// Keep the connection alive between build targets
				? RegisteredTaskObjectLifetime.AppDomain
				// One-off build
				: RegisteredTaskObjectLifetime.Build;

		/// <summary>
		/// For session "abc" the key is "Xamarin.Messaging.Build.Client.BuildConnection.abc".
		/// </summary>
		private static string GetConnectionKey(string sessionId) => 
			typeof(BuildConnection).FullName + "." + sessionId;
	}
}
