using System;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// SSH messaging connection.
    /// </summary>
    public class SshMessagingConnection : IMessagingConnection
    {
        /// <summary>
        /// The tracer.
        /// </summary>
        private static readonly ITracer tracer = Tracer.Get<SshMessagingConnection>();

        /// <summary>
        /// The connection factory.
        /// </summary>
        private readonly Func<int, Task<IMessagingConnection>> connectionFactory;

        /// <summary>
        /// The remote tcp port.
        /// </summary>
        private readonly int remoteTcpPort;

        /// <summary>
        /// The ssh connection info.
        /// </summary>
        private readonly ConnectionInfo sshConnectionInfo;

        /// <summary>
        /// The SSH client.
        /// </summary>
        private MessagingSshClient sshClient;

        /// <summary>
        /// The SCP client.
        /// </summary>
        private MessagingScpClient scpClient;

        /// <summary>
        /// The use inner connection.
        /// </summary>
        private bool useInnerConnection;

        /// <summary>
        /// The local tcp port.
        /// </summary>
        private int localTcpPort;

        /// <summary>
        /// Set to <c>true</c> once the instance has been disposed.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Set while the inner connection is being disconnected on purpose, so the disconnect event
        /// that this raises is passed on without starting a second teardown.
        /// </summary>
        private bool disconnecting;

        /// <summary>
        /// Initializes a new instance of the <see cref="SshMessagingConnection"/> class.
        /// </summary>
        /// <param name="host">The host string.</param>
        /// <param name="sshPort">The ssh port.</param>
        /// <param name="username">The username.</param>
        /// <param name="port">The port to tunnel through SSH (both remote and local).</param>
        /// <param name="passwordProvider">The password provider delegate.</param>
        public SshMessagingConnection(string host, int sshPort, string username, int port, Func<System.Security.SecureString> passwordProvider)
            : this(host, sshPort, username, port, new MessagingAuthenticationMethod(username, passwordProvider))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SshMessagingConnection"/> class.
        /// </summary>
        /// <param name="host">The host string.</param>
        /// <param name="sshPort">The ssh port.</param>
        /// <param name="username">The username.</param>
        /// <param name="remoteTcpPort">The remote port to tunnel SSH connection.</param>
        /// <param name="passwordProvider">The password provider delegate.</param>
        /// <param name="connectionFactory">The connection factory delegate.</param>
        public SshMessagingConnection(string host, int sshPort, string username, int remoteTcpPort, Func<System.Security.SecureString> passwordProvider, Func<int, Task<IMessagingConnection>> connectionFactory)
            : this(host, sshPort, username, remoteTcpPort, new MessagingAuthenticationMethod(username, passwordProvider))
        {
            // ConnectAsync calls this factory with the local forwarded port.
            this.connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SshMessagingConnection"/> class.
        /// </summary>
        /// <param name="host">The host string.</param>
        /// <param name="sshPort">The ssh port.</param>
        /// <param name="username">The username.</param>
        /// <param name="remoteTcpPort">The remote port to tunnel SSH connection.</param>
        /// <param name="sshInformationProvider">The SSH credentials and data provider</param>
        /// <param name="connectionFactory">The connection factory delegate.</param>
        public SshMessagingConnection(string host, int sshPort, string username, int remoteTcpPort, ISshInformationProvider sshInformationProvider, Func<int, Task<IMessagingConnection>> connectionFactory)
            : this(host, sshPort, username, remoteTcpPort, new MessagingAuthenticationMethod(username, sshInformationProvider))
        {
            // ConnectAsync calls this factory with the local forwarded port.
            this.connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SshMessagingConnection"/> class.
        /// </summary>
        /// <param name="host">The host string.</param>
        /// <param name="sshPort">The ssh port.</param>
        /// <param name="username">The username.</param>
        /// <param name="remoteTcpPort">The remote port to tunnel SSH connection.</param>
        /// <param name="authenticationMethod">The authentication method.</param>
        private SshMessagingConnection(string host, int sshPort, string username, int remoteTcpPort, MessagingAuthenticationMethod authenticationMethod)
            : this(new ConnectionInfo(host, sshPort, username, authenticationMethod))
        {
            // Kept so authentication failures in ConnectSsh can report whether SSH keys were used.
            AuthenticationMethod = authenticationMethod;
            this.remoteTcpPort = remoteTcpPort;
        }

        /// <summary>
        /// Occurs when disconnected.
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs> Disconnected = delegate { };

        /// <summary>
        /// Initializes a new instance of the <see cref="SshMessagingConnection"/> class.
        /// </summary>
        /// <param name="info">The connection information.</param>
        public SshMessagingConnection(ConnectionInfo info)
        {
            sshConnectionInfo = info;
            sshClient = new MessagingSshClient(sshConnectionInfo, 0);

            sshClient.KeepAliveInterval = MessagingContext.SSHKeepAliveInterval;
            sshClient.HostKeyReceived += (sender, e) =>
            {
                // Stored as hyphen-separated hex pairs, e.g. bytes 0x1A, 0x2B give "1A-2B".
                if (e.FingerPrint != null)
                    Fingerprint = BitConverter.ToString(e.FingerPrint);
            };
            // Any SSH client error disposes this whole connection, not just the SSH client.
            sshClient.ErrorOccurred += async (sender, e) =>
            {
                tracer.Error(e.Exception, Resources.SshMessagingConnection_UnexpectedError);
                await DisconnectAsync().ConfigureAwait(false);
            };

            scpClient = new MessagingScpClient(sshConnectionInfo);
            Forwarder = new PortForwarder(this);
        }

        /// <summary>
        /// The disconnection lock object.
        /// </summary>
        private readonly AsyncLock disconnectionLockObject = new AsyncLock();

        /// <summary>
        /// Gets the inner connection instance used by the <see cref="SshMessagingConnection"/> instance.
        /// </summary>
        /// <value>The inner connection.</value>
        public IMessagingConnection InnerConnection { get; private set; }

        /// <summary>
        /// Gets the authentication method.
        /// </summary>
        /// <value>The authentication method.</value>
        public MessagingAuthenticationMethod AuthenticationMethod { get; }

        /// <summary>
        /// Gets the fingerprint.
        /// </summary>
        /// <value>The fingerprint.</value>
        public string Fingerprint { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="SshMessagingConnection"/> is
        /// connected.
        /// </summary>
        /// <value><c>true</c> if is connected; otherwise, <c>false</c>.</value>
        public bool IsConnected
        {
            get
            {
                try
                {
                    // sshClient is null after teardown, which reads as not connected.
                    var connected = sshClient?.IsConnected ?? false;

                    // With an inner connection in use, both layers must be up.
                    if (useInnerConnection)
                        connected = connected && InnerConnection?.IsConnected == true;

                    return connected;
                }
                // IsConnected got triggered after the instance got disposed somehow
                catch
                {
                    // Any failure while reading state is reported as not connected.
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets the client instance used by the <see cref="SshMessagingConnection"/> instance.
        /// </summary>
        /// <value>The client.</value>
        public IMessagingClient Client => InnerConnection?.Client;

        /// <summary>
        /// Gets the ssh client instance used by the <see cref="SshMessagingConnection"/> instance.
        /// </summary>
        /// <value>The ssh client.</value>
        public SshClient SshClient => sshClient;

        /// <summary>
        /// Gets the SCP client instance used by the <see cref="SshMessagingConnection"/> instance.
        /// </summary>
        /// <value>The SCP client.</value>
        public IMessagingScpClient ScpClient => scpClient;

        /// <summary>
        /// Gets the port forwarder.
        /// </summary>
        /// <value>The port forwarder.</value>
        public IPortForwarder Forwarder { get; }

        /// <summary>
        /// Connects via SSH.
        /// </summary>
        /// <param name="forwardTcpPort">If set to <c>true</c> forward TCP port.</param>
        public void ConnectSsh(bool forwardTcpPort = true)
        {
            CheckDisposed();

            // Connected without forwarding, it still forwards when asked to
            if (sshClient.IsConnected && (!forwardTcpPort || localTcpPort != 0))
                return;

            try
            {
                // Removing before adding keeps the handler subscribed once, however many times
                // ConnectSsh is called.
                sshClient.Disconnected -= OnSshClientDisconnected;
                sshClient.Disconnected += OnSshClientDisconnected;
                if (!sshClient.IsConnected)
                    sshClient.Connect();

                if (sshClient.IsConnected && forwardTcpPort)
                {
                    // A fresh free local port is chosen on each new forward; ConnectAsync passes
                    // it to the connection factory.
                    localTcpPort = PortForwarder.GetAvailablePort();
                    Forwarder.StartForwardedPort(localTcpPort, remoteTcpPort, ForwardedPortType.Local);
                }
            }
            catch (SshAuthenticationException e)
            {
                var message = Resources.SshMessagingConnection_ConnectSsh_Authentication_Error;
                // The flag records whether SSH keys were in use, so callers can tell key failures
                // from password failures.
                throw new MessagingAuthenticationException(message, e, AuthenticationMethod.UseSshKeys);
            }
        }

        /// <summary>
        /// Connects the asynchronously.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="cleanSession">If set to <c>true</c> clean session.</param>
        public async Task<IMessagingClient> ConnectAsync(bool cleanSession = true)
        {
            CheckDisposed();

            // Set before connecting so IsConnected also requires the inner connection from now on.
            useInnerConnection = true;

            ConnectSsh();

            // Returns null, not an exception, when the SSH connect did not succeed.
            if (!sshClient.IsConnected)
                return null;

            // The factory gets the local end of the tunnel, which forwards to remoteTcpPort on the
            // host.
            var connection = await connectionFactory(localTcpPort).ConfigureAwait(false);
            InnerConnection = connection;
            // Subscribed so that a drop of the inner connection is reported and also tears down
            // the SSH side.
            InnerConnection.Disconnected += OnMessagingConnectionDisconnected;
            return await InnerConnection.ConnectAsync(cleanSession).ConfigureAwait(false);
        }

        /// <summary>
        /// Disconnects the asynchronously.
        /// </summary>
        /// <returns>The async.</returns>
        public async Task DisconnectAsync()
        {
            await DisposeAsync(true).ConfigureAwait(false);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Blocks until teardown finishes; exceptions come out wrapped in an
            // AggregateException.
            DisconnectAsync().Wait();
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the <see cref="SshMessagingConnection"/>
        /// is reclaimed by garbage collection.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="disposing">If set to <c>true</c> disposing.</param>
        protected virtual async Task DisposeAsync(bool disposing)
        {
            // Makes repeated disposal a no-op.
            if (disposed)
                return;

            if (disposing)
            {
                try
                {
                    // Returning here still runs the finally block, so the SSH side is torn down
                    // and the instance is marked disposed even when no inner connection was ever
                    // connected.
                    if (InnerConnection?.IsConnected != true)
                        return;

                    disconnecting = true;
                    await InnerConnection.DisconnectAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    tracer.Warn(e, Resources.SshMessagingConnection_Dispose_Error);
                    // A failed inner disconnect is reported as an Error disconnect; the finally
                    // block still tears down SSH.
                    Disconnected(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Error, e.Message));
                }
                finally
                {
                    // The inner connection was built against localTcpPort, so the tunnel and SSH
                    // client are closed only after it has been disconnected.
                    DisconnectSsh();

                    InnerConnection = null;
                    disconnecting = false;
                    // Set last and unconditionally, so every later call returns at once and
                    // ConnectSsh/ConnectAsync throw ObjectDisposedException.
                    disposed = true;
                }
            }
        }

        /// <summary>
        /// Ons the ssh client disconnected.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private async void OnSshClientDisconnected(object sender, SshDisconnectReason e)
        {
            // Only unexpected drops trigger a teardown. A disconnect made by DisposeAsync itself
            // comes back here and must not re-enter it.
            if (e != SshDisconnectReason.Unexpected)
                return;

            tracer.UserInfo(Resources.SshMessagingConnection_SessionDisconnected);
            await DisconnectAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Ons the messaging connection disconnected.
        /// </summary>
        /// <param name="sender">The Sender.</param>
        /// <param name="e">The <see cref="ClientDisconnectedEventArgs"/> instance containing the event data.</param>
        private async void OnMessagingConnectionDisconnected(object sender, ClientDisconnectedEventArgs e)
        {
            Disconnected(this, e);

            // Fast path without the lock. The Disconnected event above is always raised, even when
            // the teardown is skipped.
            if (disconnecting)
                return;

            using (await disconnectionLockObject.LockAsync())
            {
                // Checked again under the lock because another handler may have started
                // disconnecting while this one waited.
                if (disconnecting)
                    return;

                tracer.Verbose(Resources.SshMessagingConnection_Disconnected, e.Reason, e.Message);
                await DisconnectAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Checks if disposed.
        /// </summary>
        private void CheckDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException("SshMessagingConnection");
        }

        /// <summary>
        /// Disconnects the SSH.
        /// </summary>
        private void DisconnectSsh()
        {
            // The forward is stopped before its SSH client is disposed. Each step catches and logs
            // its own failure so the later steps still run.
            StopForwardedPort();
            DisconnectSshClient();
            DisconnectScpClient();
        }

        /// <summary>
        /// Stops the forwarded port.
        /// </summary>
        private void StopForwardedPort()
        {
            try
            {
                // Called even when no forward was started, where localTcpPort is still 0; any
                // resulting exception is only logged.
                Forwarder.StopForwardedPort(localTcpPort, remoteTcpPort, ForwardedPortType.Local);
            }
            catch (Exception e)
            {
                tracer.Warn(e, Resources.SshMessagingConnection_StopForwardedPort_Error);
            }
        }

        /// <summary>
        /// Disconnects the SSH client.
        /// </summary>
        private void DisconnectSshClient()
        {
            try
            {
                sshClient?.Dispose();
                // Cleared only after a successful Dispose; if Dispose throws, the field keeps the
                // old client.
                sshClient = null;
            }
            catch (Exception e)
            {
                tracer.Warn(e, Resources.SshMessagingConnection_DisconnectSsh_Error);
            }
        }

        /// <summary>
        /// Disconnects the SCP client.
        /// </summary>
        private void DisconnectScpClient()
        {
            try
            {
                scpClient?.Dispose();
                // Cleared only after a successful Dispose, so a failing client stays referenced.
                scpClient = null;
            }
            catch (Exception e)
            {
                tracer.Warn(e, Resources.SshMessagingConnection_DisconnectScp_Error);
            }
        }
    }
}
