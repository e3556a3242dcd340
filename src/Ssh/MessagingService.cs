using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Messages;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xamarin.Messaging.Threading;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// With NonShared creation each MEF import gets its own instance, but the locks below are
    /// static, so connect, disconnect and handler registration are serialized across every instance
    /// in the process.
    /// </summary>
    [Export(typeof(IMessagingService))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class MessagingService : IMessagingService, IAgentProcessCollector
    {
        static readonly ITracer tracer = Tracer.Get<MessagingService>();
        /// <summary>
        /// Held for the whole connect sequence of either ConnectAsync path; DisconnectAsync uses a
        /// separate lock, so calling it while this one is held cannot block on it.
        /// </summary>
        static readonly AsyncLock asyncConnectLockObject = new AsyncLock();
        static readonly AsyncLock asyncDisconnectLockObject = new AsyncLock();
        static readonly AsyncLock asyncHandlersLockObject = new AsyncLock();
        /// <summary>
        /// Applied to one character at a time in GenerateClientId, so only ASCII letters pass it;
        /// digits are admitted separately there.
        /// </summary>
        static readonly Regex validClientIdLettersRegex = new Regex("^[a-zA-Z]+$");

        readonly IMessagingEvents messagingEvents;
        readonly IList<IRequestHandlerProvider> requestHandlerProviders;
        /// <summary>
        /// Handlers added directly through RegisterHandlerAsync, at most one per MessageType and
        /// ResultType pair; they outlive a connection, so ConnectMqttAsync registers them again on
        /// every new broker session.
        /// </summary>
        readonly IList<IRequestHandler> requestHandlers = new List<IRequestHandler>();
        /// <summary>
        /// Filled by CollectAgentProcess with duplicates skipped, and exposed as is through
        /// AgentProcesses.
        /// </summary>
        readonly IList<int> agentProcesses = new List<int>();

        /// <summary>
        /// Set once by GenerateClientId and reused for every later connection of this instance; it
        /// is the MQTT credential, the "{client}" topic replacement and the id sent in
        /// RegisterMainClient.
        /// </summary>
        string clientId;
        string host;
        /// <summary>
        /// The resolved endpoint of the last connect attempt; host keeps the text from the address,
        /// and Address prefers it when it resolves through DNS.
        /// </summary>
        IPEndPoint endpoint;
        ISshInformationProvider currentSshInformationProvider;
        IMessagingConnection connection;
        SshCommands sshCommands;
        MessageHandlerManager messageHandlerManager;
        /// <summary>
        /// Last known status per client id. OnConnectionDisconnected clears it on each connection
        /// drop, and GetAgentStatus inserts Unknown for ids it has not seen.
        /// </summary>
        ConcurrentDictionary<string, AgentStatus> clientsStatus = new ConcurrentDictionary<string, AgentStatus>();
        /// <summary>
        /// Agents known by client id, added after a successful start or by
        /// RefreshAgentsStatusAsync; used to turn client-status and last-will notices back into an
        /// AgentInfo.
        /// </summary>
        ConcurrentDictionary<string, AgentInfo> agents = new ConcurrentDictionary<string, AgentInfo>();
        ClientMonitor brokerMonitor;
        IDisposable agentDisconnectionSubscription;
        /// <summary>
        /// Passed to every StartProcessAsync call, for the broker and for agents alike; it carries
        /// the parent process id from MessagingContext and the time this instance was created.
        /// </summary>
        StartOptions startOptions = new StartOptions
        {
            Id = MessagingContext.GetParentProcess(),
            DateTime = DateTime.Now
        };

        /// <summary>
        /// Builds the default SSH, file manager and events implementations, with no imported
        /// handler providers.
        /// </summary>
        public MessagingService()
            : this(new SshService(), new MessagingFileManager(), new MessagingEvents(), Enumerable.Empty<IRequestHandlerProvider>())
        {
        }

        [ImportingConstructor]
        public MessagingService(ISshService sshService, IMessagingFileManager fileManager, IMessagingEvents messagingEvents, [ImportMany] IEnumerable<IRequestHandlerProvider> requestHandlerProviders)
        {
            Ssh = sshService;
            FileManager = fileManager;
            this.messagingEvents = messagingEvents;
            // Both subscriptions last for the instance's lifetime: agent status events go straight
            // to UpdateAgentStatus, and client status events go to OnClientStatusChanged.
            this.messagingEvents.AgentStatusChanged += OnAgentStatusChanged;
            this.messagingEvents.ClientStatusChanged += OnClientStatusChanged;

            // Copied into a list of its own so RegisterHandlerProviderAsync can add to it later;
            // the events object, cast with as, is appended as one more provider.
            var providers = new List<IRequestHandlerProvider>(requestHandlerProviders);
            providers.Add(messagingEvents as IRequestHandlerProvider);
            this.requestHandlerProviders = providers;

            TopicGenerator = new TopicGenerator();
            Settings = new ConnectionSettings();
        }

        #region Events

        public event EventHandler<ConnectionData> Connecting;

        public event EventHandler Connected;

        public event EventHandler<AgentStatusData> AgentStatusChanged;

        public event EventHandler<ClientDisconnectedReason> Disconnected;

        #endregion

        #region Properties

        public MessagingPlatform Platform { get; private set; }

        public bool IsConnected => connection?.IsConnected ?? false;

        public IMessagingClient MessagingClient => connection?.Client;

        public ITopicGenerator TopicGenerator { get; }

        public IMessagingFileManager FileManager { get; }

        /// <summary>
        /// Null unless the current connection is an SshMessagingConnection, which only the SSH
        /// overload of ConnectAsync creates; direct connections have no forwarder.
        /// </summary>
        public IPortForwarder Forwarder => GetSshConnection()?.Forwarder;

        public ISshService Ssh { get; }

        public string Address
        {
            get
            {
                // UseHostName does a DNS lookup on every read, and the host text is returned
                // whenever that lookup succeeds.
                if (!UseHostName())
                {
                    return endpoint?.Address?.ToString();
                }

                return host;
            }
        }

        public ConnectionSettings Settings { get; private set; }

        public string Version => MessagingContext.GetVersion();

        public string User { get; private set; }

        public string Fingerprint => GetSshConnection()?.Fingerprint;

        public SshMessagingConnection SshMessagingConnection => GetSshConnection();

        public IEnumerable<int> AgentProcesses => agentProcesses;

        #endregion

        public void SetPlatform(MessagingPlatform platform)
            => Platform = platform;

        #region Handler registration

        /// <summary>
        /// The provider is kept for later connections; if a session is already up, its handlers are
        /// registered at once through RegisterHandlerAsync, which skips pairs that are already
        /// present.
        /// </summary>
        public async Task RegisterHandlerProviderAsync(IRequestHandlerProvider handlerProvider)
        {
            requestHandlerProviders.Add(handlerProvider);
            if (IsConnected && messageHandlerManager != null)
            {
                var handlers = handlerProvider.GetRequestHandlers(Platform);
                foreach (var handler in handlers)
                {
                    await RegisterHandlerAsync(handler).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Keeps the first handler for each MessageType and ResultType pair and ignores later ones.
        /// When connected it also registers the handler with the broker; otherwise ConnectMqttAsync
        /// picks it up on the next connect.
        /// </summary>
        public async Task RegisterHandlerAsync(IRequestHandler handler)
        {
            using (await asyncHandlersLockObject.LockAsync().ConfigureAwait(false))
            {
                if (requestHandlers.Any(h => h.MessageType == handler.MessageType && h.ResultType == handler.ResultType))
                {
                    // Already registered
                    return;
                }

                requestHandlers.Add(handler);
                if (IsConnected && messageHandlerManager != null)
                {
                    try
                    {
                        // A failure here is only traced, and the handler stays in requestHandlers,
                        // so the next ConnectMqttAsync tries it again.
                        await TryRegisterHandlerAsync(handler).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        tracer.UserError(e, Resources.MessagingService_RegisterHandler_Error, handler.MessageType.Name, GetMessageHandlerTopic(handler));
                    }
                }
            }
        }

        #endregion

        #region Connection

        /// <summary>
        /// Creates a ssh connection with the provided address and opens it asynchronously.
        /// </summary>
        /// <param name="address">The remote address.</param>
        /// <param name="settings">The connection settings.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task.</returns>
        public async Task<ConnectionResult> ConnectAsync(string address, ConnectionSettings settings, CancellationToken cancellationToken)
        {
            var port = IPEndPointParser.GetPort(address, 0);
            if (port == 0)
            {
                port = PortForwarder.GetAvailablePort(settings);
            }

            // An address that cannot be resolved comes back as a failed result with a message
            // rather than as an exception.
            var endpoint = await IPEndPointParser.GetEndpointAsync(address, port).ConfigureAwait(false);
            if (endpoint == null)
            {
                return new ConnectionResult
                {
                    IsConnected = false,
                    Message = string.Format(Resources.MessagingService_Connect_Address_Error, address)
                };
            }

            // Checked before the lock; the comparison covers address and port, so a connection to
            // another endpoint falls through and is dropped further down.
            if (IsConnected && this.endpoint.Equals(endpoint))
            {
                // Already connected
                return new ConnectionResult { IsConnected = IsConnected };
            }

            // A cancellation seen here is thrown to the caller. The checks inside the try are
            // caught below and come back as ErrorInfo, after a disconnect.
            cancellationToken.ThrowIfCancellationRequested();
            using (await asyncConnectLockObject.LockAsync().ConfigureAwait(false))
            {
                try
                {
                    host = IPEndPointParser.GetAddressOrHost(address);
                    this.endpoint = endpoint;

                    // Everything after this reads this.Settings, a clone, while the passed
                    // settings object is only read.
                    Settings = settings.Clone() as ConnectionSettings;
                    // A zero SshPort also makes GetMessagingConnectionFactory target the endpoint
                    // address instead of loopback.
                    Settings.SshPort = 0; // Don't rely on ssh tunnel, connect directly to the remote endpoint                        
                    Settings.TcpPort = port;

                    NotifyConnectingState(new ConnectionData
                    {
                        Host = host,
                        Address = endpoint.Address,
                        Port = endpoint.Port
                    });

                    // Takes the prefix from the passed settings, but only on this instance's first
                    // connect; later connects reuse the stored id.
                    var newClientID = GenerateClientId(settings);
                    TopicGenerator.AddReplacement("{client}", newClientID);

                    // The old connection is dropped only after Connecting has been raised and the
                    // new client id installed.
                    if (IsConnected)
                    {
                        await DisconnectAsync().ConfigureAwait(false);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // The new connection is stored before MQTT opens; without ConnectMqtt, a
                    // default result is returned and the broker is never contacted.
                    connection = await CreateMessagingConnectionAsync().ConfigureAwait(false);
                    if (!settings.ConnectMqtt)
                    {
                        return new ConnectionResult();
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // ConnectMqttAsync turns MessagingException into a result; any other exception
                    // lands in the catch below.
                    return await ConnectMqttAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Any error during the connection sequence make us to disconnect
                    await DisconnectAsync().ConfigureAwait(false);

                    // ExceptionDispatchInfo keeps the original stack, so the caller can rethrow
                    // the failure.
                    return new ConnectionResult
                    {
                        IsConnected = false,
                        ErrorInfo = ExceptionDispatchInfo.Capture(ex)
                    };
                }
            }
        }

        /// <summary>
        /// Creates a ssh connection with the provided address and opens it asynchronously.
        /// The ssh connection will not require password information to proceed.
        /// </summary>
        /// <param name="address">The remote address.</param>
        /// <param name="user">The user.</param>
        /// <param name="sshInformationProvider">An ssh information provider.</param>
        /// <param name="settings">The connection settings.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task.</returns>
        public Task<ConnectionResult> ConnectAsync(string address, string user, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken)
            => ConnectAsync(address, user, null, sshInformationProvider, settings, cancellationToken);

        public Task<ConnectionResult> ConnectAsync(string address, string user, Func<SecureString> passwordProvider, ConnectionSettings settings, CancellationToken cancellationToken)
            => ConnectAsync(address, user, passwordProvider, null, settings, cancellationToken);

        /// <summary>
        /// SSH path. The port comes from the address, otherwise from settings.SshPort when
        /// positive, otherwise MessagingContext.SSHDefaultPort; "mac.local" with SshPort 0
        /// therefore uses the default SSH port.
        /// </summary>
        public async Task<ConnectionResult> ConnectAsync(string address, string user, Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken)
        {
            var port = IPEndPointParser.GetPort(address, 0);
            if (port == 0)
            {
                port = settings.SshPort > 0 ? settings.SshPort : MessagingContext.SSHDefaultPort;
            }

            var endpoint = await IPEndPointParser.GetRemoteEndpointAsync(address, port).ConfigureAwait(false);
            if (endpoint == null)
            {
                return new ConnectionResult
                {
                    IsConnected = false,
                    Message = string.Format(Resources.MessagingService_Connect_Address_Error, address)
                };
            }

            if (IsConnected && this.endpoint.Equals(endpoint))
            {
                // Already connected
                return new ConnectionResult { IsConnected = IsConnected };
            }

            cancellationToken.ThrowIfCancellationRequested();
            using (await asyncConnectLockObject.LockAsync().ConfigureAwait(false))
            {
                try
                {
                    host = IPEndPointParser.GetAddressOrHost(address);
                    this.endpoint = endpoint;
                    // Stored before connecting, even when null; GetAuthenticationErrorMessage and
                    // the authentication exception below use it to tell key login from password
                    // login.
                    currentSshInformationProvider = sshInformationProvider;
                    Settings = settings.Clone() as ConnectionSettings;
                    // SshPort is the remote SSH port. TcpPort is a free local port that the
                    // factory reaches on loopback, through the SSH connection.
                    Settings.SshPort = port;
                    Settings.TcpPort = PortForwarder.GetAvailablePort(Settings);
                    User = user;

                    NotifyConnectingState(new ConnectionData
                    {
                        Host = host,
                        Address = endpoint.Address,
                        Port = endpoint.Port,
                        User = user
                    });

                    var newClientID = GenerateClientId(settings);
                    TopicGenerator.AddReplacement("{client}", newClientID);

                    if (IsConnected)
                    {
                        await DisconnectAsync().ConfigureAwait(false);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // Built from the cloned Settings and User: the key-based constructor when a
                    // provider is given, otherwise the password provider.
                    var connection = CreateSshConnection(passwordProvider, sshInformationProvider);
                    connection.ConnectSsh(settings.ConnectMqtt);
                    if (!connection.IsConnected)
                    {
                        // Connection failed
                        this.connection = connection;
                        return new ConnectionResult();
                    }

                    // The Ssh service and FileManager share one command runner over this
                    // connection; sshCommands must be set before CreateMessagingCommands builds
                    // remote commands.
                    sshCommands = new SshCommands(new SshCommandRunner(connection));
                    Ssh.Initialize(connection, sshCommands, sshInformationProvider);
                    FileManager.Initialize(connection, sshCommands);

                    if (!settings.ConnectMqtt)
                    {
                        // SSH-only session: Connected is raised here, and the result carries the
                        // SSH connection's state.
                        NotifyConnectedState();

                        this.connection = connection;
                        return new ConnectionResult(this.connection.IsConnected);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Must be assigned before ConnectMqttAsync, which reads connection,
                    // IsConnected and MessagingClient.
                    this.connection = connection;

                    var result = await ConnectMqttAsync().ConfigureAwait(false);
                    if (!result.IsConnected)
                    {
                        // A failed MQTT step also tears down the SSH session that was just opened.
                        await DisconnectAsync().ConfigureAwait(false);
                    }

                    return result;
                }
                catch (SshAuthenticationException ex)
                {
                    // Built before DisconnectAsync; it reads currentSshInformationProvider and
                    // User, which DisconnectAsync leaves as they are.
                    var error = GetAuthenticationErrorMessage(ex, sshInformationProvider);
                    await DisconnectAsync().ConfigureAwait(false);

                    // The last argument is true when the login used an SSH information provider,
                    // meaning key-based login.
                    var authEx = new MessagingAuthenticationException(error, ex, currentSshInformationProvider != null);
                    return new ConnectionResult
                    {
                        IsConnected = false,
                        ErrorInfo = ExceptionDispatchInfo.Capture(authEx)
                    };
                }
                catch (Exception ex)
                {
                    // Any error during the connection sequence make us to disconnect
                    await DisconnectAsync().ConfigureAwait(false);

                    return new ConnectionResult
                    {
                        IsConnected = false,
                        ErrorInfo = ExceptionDispatchInfo.Capture(ex)
                    };
                }
            }
        }
        #endregion

        /// <summary>
        /// Starts the agent remotely if needed.
        /// </summary>
        /// <param name="agentInfo">The agent information.</param>
        /// <returns>The result from the operation.</returns>
        public async Task<AgentResult> StartAgentAsync(AgentInfo agentInfo)
        {
            try
            {
                if (!IsConnected)
                {
                    // Without a connection the agent is neither checked nor started.
                    return new AgentResult(agentInfo, false);
                }

                var status = GetAgentStatus(agentInfo);
                // Another caller is already starting this agent, so poll every 50 ms. There is no
                // timeout here; the loop ends when the status becomes anything else, including
                // Disconnected once the connection drops.
                while (status == AgentStatus.Starting)
                {
                    tracer.UserVerbose(Resources.MessagingService_StartAgentWaiting, agentInfo.DisplayName, status.ToString(), AgentStatus.Running.ToString());
                    await Task.Delay(50);
                    status = GetAgentStatus(agentInfo);
                }

                if (status == AgentStatus.Running)
                {
                    // Already running                    
                    return new AgentResult(agentInfo, true);
                }

                // Local or remote commands depending on Settings.ConnectLocal.
                var messagingCommands = CreateMessagingCommands();
                var installed = await messagingCommands.VerifyInstallationAsync(agentInfo).ConfigureAwait(false);
                if (!installed)
                {
                    // Installing is published before the install, so observers see the step while
                    // it runs.
                    UpdateAgentStatus(agentInfo, AgentStatus.Installing);
                    await messagingCommands.InstallAsync(agentInfo).ConfigureAwait(false);
                }

                UpdateAgentStatus(agentInfo, AgentStatus.Starting);
                // Seconds to milliseconds, for example 30 becomes 30000.
                var timeoutmsecs = Settings.StartProcessTimeoutSecs * 1000;
                await messagingCommands.StartProcessAsync(agentInfo, Settings.TcpPort, timeoutmsecs, startOptions).ConfigureAwait(false);

                UpdateAgentStatus(agentInfo, AgentStatus.Running);

                // GetOrAdd keeps the first AgentInfo recorded for a client id.
                agents.GetOrAdd(agentInfo.ClientId, agentInfo);
                return new AgentResult(agentInfo, true);
            }
            catch (Exception ex)
            {
                // Installation failures get their own message and every other failure is reported
                // as a start error. Either way the status becomes Failed, and no exception leaves
                // the method.
                var statusMessage = ex is AgentInstallationException
                    ? string.Format(Resources.MessagingService_UnableToInstallAgent, agentInfo.DisplayName)
                    : string.Format(Resources.MessagingService_ErrorStartAgent, agentInfo.DisplayName);
                tracer.UserError(ex, statusMessage);

                UpdateAgentStatus(agentInfo, AgentStatus.Failed);
                var errorInfo = ExceptionDispatchInfo.Capture(ex);
                return new AgentResult(agentInfo, false, statusMessage, errorInfo);
            }
        }

        /// <summary>
        /// Duplicate process ids are ignored.
        /// </summary>
        public void CollectAgentProcess(int processId)
        {
            if (!agentProcesses.Contains(processId))
            {
                agentProcesses.Add(processId);
            }
        }

        /// <summary>
        /// Asks the broker for its active agents and marks each one Running; it uses
        /// MessagingClient, so it expects an open MQTT session, as in ConnectMqttAsync.
        /// </summary>
        public async Task RefreshAgentsStatusAsync()
        {
            var result = await MessagingClient.PostAsync<GetActiveAgentsMessage, GetActiveAgentsResult>().ConfigureAwait(false);
            foreach (var agent in result.ActiveAgents)
            {
                // TryAdd leaves an existing entry for the same client id in place.
                agents.TryAdd(agent.ClientId, agent);
                UpdateAgentStatus(agent, AgentStatus.Running);
            }
        }

        public AgentStatus GetAgentStatus(AgentInfo agentInfo)
        {
            if (!IsConnected)
            {
                return AgentStatus.Disconnected;
            }

            // Without a connection the answer is Disconnected and the dictionary is not touched;
            // otherwise an unseen id is inserted as Unknown.
            return clientsStatus.GetOrAdd(agentInfo.ClientId, clientId => AgentStatus.Unknown);
        }

        /// <summary>
        /// Only sends the stop request and changes no local status; does nothing when disconnected.
        /// </summary>
        public async Task StopAgentAsync(AgentInfo info)
        {
            if (IsConnected)
            {
                await MessagingClient.SendAsync(new StopAgentMessage { ClientId = info.ClientId }).ConfigureAwait(false);
            }
        }

        public async Task DisconnectAsync()
        {
            using (await asyncDisconnectLockObject.LockAsync().ConfigureAwait(false))
            {
                // Only the messaging client raises Disconnected: without one, say it here.
                var withoutMessaging = connection?.Client == null;
                // withoutMessaging is captured before this disconnect; with no connection at all,
                // Disconnected is still raised below with Closed.
                if (connection != null)
                {
                    await connection.DisconnectAsync().ConfigureAwait(false);
                }

                if (withoutMessaging)
                {
                    NotifyDisconnectedState(ClientDisconnectedReason.Closed);
                }

                // Disposed and nulled so the next ConnectMqttAsync builds fresh ones;
                // MonitorBrokerAsync creates a monitor only when the field is null.
                messageHandlerManager?.Dispose();
                messageHandlerManager = null;

                brokerMonitor?.Dispose();
                brokerMonitor = null;

                agentDisconnectionSubscription?.Dispose();
                agentDisconnectionSubscription = null;
            }
        }

        internal MessagingCommands CreateMessagingCommands()
        {
            var messagingCommands = Settings.ConnectLocal
                ? (MessagingCommands)new MessagingLocalCommands(this, Settings.DeveloperMode)
                : new MessagingRemoteCommands(sshCommands, FileManager, this, Settings.DeveloperMode);
            // An empty or null ZipsPath leaves the commands' own ZipPath unchanged.
            if (!string.IsNullOrEmpty(Settings.ZipsPath))
            {
                messagingCommands.ZipPath = Settings.ZipsPath;
            }

            return messagingCommands;
        }

        /// <summary>
        /// Hooked in ConnectMqttAsync. Clearing every status makes GetAgentStatus report Unknown
        /// for all clients until new status arrives; reasons other than the three below are not
        /// traced.
        /// </summary>
        void OnConnectionDisconnected(object sender, ClientDisconnectedEventArgs e)
        {
            clientsStatus.Clear();
            NotifyDisconnectedState(e.Reason);

            switch (e.Reason)
            {
                case ClientDisconnectedReason.RemoteDisconnected:
                    tracer.UserWarn(Resources.MessagingService_Disconnected_Remote);
                    break;
                case ClientDisconnectedReason.Closed:
                    tracer.Info(Resources.MessagingService_Disconnected_Closed);
                    break;
                case ClientDisconnectedReason.Error:
                    tracer.Error(Resources.MessagingService_Disconnected_Error, e.Message);
                    break;
            }
        }

        void OnAgentStatusChanged(object sender, AgentStatusData e)
            => UpdateAgentStatus(e.Agent, e.Status);

        void OnClientStatusChanged(object sender, ClientStatusData e)
        {
            tracer.UserVerbose(Resources.MessagingService_ClientStatus_Changed, e.ClientId, e.Status);

            // Only Disconnected is acted on. A known agent gets a full update with an
            // AgentStatusChanged event, while an unknown client only has its dictionary entry
            // changed.
            if (e.Status == ClientStatus.Disconnected)
            {
                if (agents.TryGetValue(e.ClientId, out AgentInfo agent))
                {
                    UpdateAgentStatus(agent, AgentStatus.Disconnected);
                }
                else
                {
                    UpdateClientStatus(e.ClientId, AgentStatus.Disconnected);
                }
            }
        }

        /// <summary>
        /// Failed and any other status is not traced here; Disconnected and Unknown share one user
        /// warning.
        /// </summary>
        void TraceStatus(AgentInfo agentInfo, AgentStatus status)
        {
            switch (status)
            {
                case AgentStatus.Installing:
                    tracer.Info(Resources.MessagingService_Agent_Installing, agentInfo.DisplayName);
                    break;
                case AgentStatus.Running:
                    tracer.Info(Resources.MessagingService_Agent_Running, agentInfo.DisplayName);
                    break;
                case AgentStatus.Starting:
                    tracer.Info(Resources.MessagingService_Agent_Starting, agentInfo.DisplayName);
                    break;
                case AgentStatus.Stopping:
                    tracer.Info(Resources.MessagingService_Agent_Stopping, agentInfo.DisplayName);
                    break;
                case AgentStatus.Disconnected:
                case AgentStatus.Unknown:
                    tracer.UserWarn(Resources.MessagingService_Agent_Unknown, agentInfo.DisplayName);
                    break;
            }
        }

        /// <summary>
        /// Direct path only: SshPort is 0 at this point, so the factory connects to the endpoint
        /// address on TcpPort.
        /// </summary>
        async Task<IMessagingConnection> CreateMessagingConnectionAsync()
        {
            var factory = GetMessagingConnectionFactory();
            return await factory(Settings.TcpPort).ConfigureAwait(false);
        }

        SshMessagingConnection CreateSshConnection(Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider)
        {
            var connectionFactory = GetMessagingConnectionFactory();
            // Uses the host text when it resolves through DNS, otherwise the endpoint's IP.
            var host = UseHostName() ? this.host : endpoint.Address.ToString();
            return sshInformationProvider != null
                ? new SshMessagingConnection(host, Settings.SshPort, User, Settings.TcpPort, sshInformationProvider, connectionFactory)
                : new SshMessagingConnection(host, Settings.SshPort, User, Settings.TcpPort, passwordProvider, connectionFactory);
        }

        SshMessagingConnection GetSshConnection() => connection as SshMessagingConnection;

        /// <summary>
        /// Settings.SshPort and endpoint must be set before this is called, since the address is
        /// fixed here; both connect paths set them first. The configuration object is shared by
        /// every call of the returned function.
        /// </summary>
        Func<int, Task<IMessagingConnection>> GetMessagingConnectionFactory()
        {
            var protocolConfiguration = new MqttConfiguration().AsMessagingDefault(Settings.KeepAliveEnabled);
            // Without SSH (no SSH port) the broker is reached at the remote endpoint, else through the tunnel
            var address = Settings.SshPort == 0 ? endpoint.Address : IPAddress.Loopback;
            return async port =>
            {
                // Each call overwrites the port on the shared configuration before creating the
                // client.
                protocolConfiguration.Port = port;
                var client = await MqttClient.CreateAsync(address.ToString(), protocolConfiguration).ConfigureAwait(false);
                var topicEvaluator = new MqttTopicEvaluator(protocolConfiguration);
                var messagingConfig = new MessagingConfiguration()
                {
                    DefaultMessagePriority = MessagePriority.Medium,
                    DefaultWaitingTimeoutSecs = protocolConfiguration.WaitTimeoutSecs
                };

                // clientId is read when the function runs; both connect paths call
                // GenerateClientId before that, so it is set.
                return new MessagingConnection(client,
                                                topicEvaluator,
                                                TopicGenerator,
                                                Client.Serialization.SerializationManager.Default,
                                                new MqttClientCredentials(clientId),
                                                messagingConfig);
            };
        }

        /// <summary>
        /// Order matters: broker started, disconnect handler hooked, client connected, handlers
        /// registered, agents read, main client announced, monitors started, and only then
        /// Connected raised.
        /// </summary>
        async Task<ConnectionResult> ConnectMqttAsync()
        {
            try
            {
                if (Settings.StartBroker)
                {
                    await StartBrokerAsync().ConfigureAwait(false);
                }

                // Hooked before ConnectAsync, so a drop during the connect itself still reaches
                // OnConnectionDisconnected.
                connection.Disconnected += OnConnectionDisconnected;

                await connection.ConnectAsync(true).ConfigureAwait(false);
                if (!IsConnected)
                {
                    return new ConnectionResult(false, Resources.MessagingService_ConnectMqtt_ConnectError);
                }

                messageHandlerManager = new MessageHandlerManager(MessagingClient);
                // The query is deferred, so each enumeration (AddRange, then each Any below) calls
                // GetRequestHandlers on every provider again.
                var providedHandlers = requestHandlerProviders.SelectMany(p => p.GetRequestHandlers(Platform));
                var handlers = new List<IRequestHandler>();
                handlers.AddRange(providedHandlers);
                // A directly registered handler is added only when no provider supplies the same
                // pair. If both supply Ping with PingResult, only the provider's handler is
                // registered.
                handlers.AddRange(requestHandlers.Where(h => !providedHandlers.Any(p => p.MessageType == h.MessageType && p.ResultType == h.ResultType)));
                foreach (var handler in handlers)
                {
                    // TryRegisterHandlerAsync traces a failed registration instead of throwing, so
                    // one handler cannot stop the connect.
                    await TryRegisterHandlerAsync(handler).ConfigureAwait(false);
                }

                await RefreshAgentsStatusAsync().ConfigureAwait(false);

                if (Settings.StartBroker)
                {
                    // Only an instance that was asked to start the broker registers itself as the
                    // main client.
                    await MessagingClient.SendAsync(new RegisterMainClient { ClientId = clientId }).ConfigureAwait(false);
                }

                await MonitorBrokerAsync().ConfigureAwait(false);

                // Subscribe for agent disconnection
                await MonitorAgentsDisconnectionAsync().ConfigureAwait(false);

                NotifyConnectedState();

                return new ConnectionResult(IsConnected);
            }
            catch (MessagingException ex) when (ex is AgentInstallationException || ex is AgentInitializationException)
            {
                var errorInfo = ExceptionDispatchInfo.Capture(ex);
                tracer.UserError(Resources.MessagingService_ConnectMqtt_StartBrokerError);
                return new ConnectionResult(false, Resources.MessagingService_ConnectMqtt_StartBrokerError, errorInfo);
            }
            catch (MessagingException ex)
            {
                var errorInfo = ExceptionDispatchInfo.Capture(ex);
                tracer.UserError(Resources.MessagingService_ConnectMqtt_ConnectError);
                return new ConnectionResult(false, Resources.MessagingService_ConnectMqtt_ConnectError, errorInfo);
            }
        }

        /// <summary>
        /// At most one monitor per session. When the broker stops responding, DisconnectAsync runs
        /// without being awaited, and the messaging client then raises Disconnected.
        /// </summary>
        async Task MonitorBrokerAsync()
        {
            if (brokerMonitor == null)
            {
                brokerMonitor = new ClientMonitor(BrokerInfo.Instance.ClientId, MessagingClient);
                brokerMonitor.ClientNotResponsive += (sender, e) => DisconnectAsync().FireAndForget();
                await brokerMonitor.StartAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Each last-will message is tested with a substring match against the known agents' client
        /// ids, and the first agent whose id occurs in it is marked Disconnected. A subscription
        /// failure is only traced, and the connect goes on.
        /// </summary>
        async Task MonitorAgentsDisconnectionAsync()
        {
            try
            {
                var receiver = await MessagingClient.Receiver.GetLastWillReceiverAsync().ConfigureAwait(false);
                agentDisconnectionSubscription = receiver.Stream.Subscribe(w =>
                {
                    var agent = agents.Values.FirstOrDefault(a => w.Contains(a.ClientId));
                    if (agent != null)
                    {
                        UpdateAgentStatus(agent, AgentStatus.Disconnected);
                    }
                });
            }
            catch (Exception e)
            {
                tracer.Error(e, Resources.MessagingService_MonitorAgentsDisconnection_Failed);
            }
        }

        /// <summary>
        /// Needs messageHandlerManager to be set; both callers run only after ConnectMqttAsync has
        /// created it.
        /// </summary>
        async Task TryRegisterHandlerAsync(IRequestHandler handler)
        {
            var success = await messageHandlerManager.RegisterHandlerAsync(handler).ConfigureAwait(false);
            if (!success)
            {
                tracer.UserError(Resources.MessagingService_RegisterHandler_Error, handler.MessageType.Name, GetMessageHandlerTopic(handler));
            }
        }

        /// <summary>
        /// Null when the message type itself declares no TopicAttribute; inherited attributes are
        /// not looked at.
        /// </summary>
        string GetMessageHandlerTopic(IRequestHandler handler)
        {
            var attribute = handler.MessageType.GetCustomAttributes(typeof(TopicAttribute), false).FirstOrDefault() as TopicAttribute;
            return attribute?.PublishTopic;
        }

        /// <summary>
        /// Key login gets a lead sentence, then a permission-denied, no-keys or configuration hint,
        /// each followed by a space, then the details with ex.Message; password login gets a single
        /// credentials message.
        /// </summary>
        string GetAuthenticationErrorMessage(SshAuthenticationException ex, ISshInformationProvider sshInformationProvider)
        {
            var builder = new StringBuilder();
            if (currentSshInformationProvider != null)
            {
                builder.AppendFormat(Resources.MessagingService_Authentication_Error_SSH_Keys, User);
                builder.Append(" ");

                if (ex.IsPermissionDeniedError())
                {
                    builder.Append(Resources.MessagingService_Authentication_Error_SSH_Permission);
                    builder.Append(" ");
                }
                else if (sshInformationProvider != null && !sshInformationProvider.HasKeys())
                {
                    builder.Append(Resources.MessagingService_Authentication_Error_SSH_No_Keys);
                    builder.Append(" ");
                }
                else
                {
                    builder.Append(Resources.MessagingService_Authentication_Error_SSH_Configuration);
                    builder.Append(" ");
                }

                builder.AppendFormat(Resources.MessagingService_Authentication_Error_SSH_More, ex.Message);
            }
            else
            {
                builder.AppendFormat(Resources.MessagingService_Authentication_Error_Credentials, User);
            }

            return builder.ToString();
        }

        /// <summary>
        /// The usual path for agent status: trace, record by client id, then raise
        /// AgentStatusChanged with an empty message.
        /// </summary>
        void UpdateAgentStatus(AgentInfo agentInfo, AgentStatus status)
        {
            TraceStatus(agentInfo, status);
            UpdateClientStatus(agentInfo.ClientId, status);

            AgentStatusChanged?.Invoke(this, new AgentStatusData(agentInfo, status, ""));
        }

        void UpdateClientStatus(string clientId, AgentStatus status)
        {
            // Overwrites whatever was there, so the last writer wins.
            clientsStatus.AddOrUpdate(clientId, status, (currentClientId, currentStatus) => status);
        }

        /// <summary>
        /// Same install-if-needed-then-start steps as StartAgentAsync, but for the broker and with
        /// no status updates; skipped when the broker's recorded status is Running.
        /// </summary>
        async Task StartBrokerAsync()
        {
            if (IsBrokerRunning())
            {
                return;
            }

            var commands = CreateMessagingCommands();
            var installed = await commands.VerifyInstallationAsync(BrokerInfo.Instance).ConfigureAwait(false);
            if (!installed)
            {
                await commands.InstallAsync(BrokerInfo.Instance).ConfigureAwait(false);
            }

            var timeoutmsecs = Settings.StartProcessTimeoutSecs * 1000;
            await commands.StartProcessAsync(BrokerInfo.Instance, Settings.TcpPort, timeoutmsecs, startOptions).ConfigureAwait(false);
        }

        /// <summary>
        /// True only when the broker's client id is recorded as Running and a connection is up.
        /// </summary>
        bool IsBrokerRunning() => GetAgentStatus(BrokerInfo.Instance) == AgentStatus.Running;

        /// <summary>
        /// Built once and then returned unchanged, whatever settings later calls pass. For example,
        /// prefix "vs", process 4321 and user "john.doe2" give "johndoe2", cut to "johnd", so the
        /// id is "vs4321johnd"; anything longer than 65535 characters is truncated.
        /// </summary>
        string GenerateClientId(ConnectionSettings settings)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                // Keeps ASCII letters and any character char.IsDigit accepts; everything else,
                // non-ASCII letters included, is dropped.
                var username = new string(Environment.UserName.Where(c => validClientIdLettersRegex.IsMatch(c.ToString()) || char.IsDigit(c)).ToArray());
                if (username.Length > 5)
                {
                    username = username.Substring(0, 5);
                }

                var newClientId = settings.ClientIdPrefix + Process.GetCurrentProcess().Id + username;
                if (newClientId.Length > 65535)
                {
                    newClientId = newClientId.Substring(0, 65535);
                }

                clientId = newClientId;
            }

            return clientId;
        }

        // Returns true if the host name resolves else false on any exception
        bool UseHostName() => UseHostName(host);

        /// <summary>
        /// An IP literal also counts, since Dns.GetHostAddresses returns the address itself for it;
        /// any lookup exception makes the answer false.
        /// </summary>
        bool UseHostName(string hostName)
        {
            try
            {
                return !string.IsNullOrEmpty(hostName) && Dns.GetHostAddresses(hostName).Any();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Event handlers run on the calling thread before the connect method returns.
        /// </summary>
        void NotifyConnectedState()
        {
            Connected?.Invoke(this, EventArgs.Empty);
        }

        void NotifyConnectingState(ConnectionData connectionInfo)
        {
            Connecting?.Invoke(this, connectionInfo);
        }

        void NotifyDisconnectedState(ClientDisconnectedReason reason)
        {
            Disconnected?.Invoke(this, reason);
        }
    }
}
