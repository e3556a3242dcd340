using System;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;
using Properties = Xamarin.Messaging.Client.Properties;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// Describes a connection between a client and a messaging server.
    /// </summary>
    public class MessagingConnection : IMessagingConnection, IDisposable
    {
        private static readonly ITracer tracer = Tracer.Get<MessagingConnection>();

        private readonly IMqttTopicEvaluator topicEvaluator;
        private readonly ITopicGenerator topicGenerator;
        private readonly IMessagingSerializer serializer;
        private readonly MqttClientCredentials credentials;
        private readonly MessagingConfiguration configuration;
        /// <summary>
        /// Starts unsignaled with a maximum of one. OnClientDisconnected releases it, and
        /// DisposeAsync waits on it so that a disconnect completes only after the disconnection
        /// event has been handled, or after the timeout.
        /// </summary>
        private readonly SemaphoreSlim disconnectionSignal = new SemaphoreSlim(0, 1);

        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Xamarin.Messaging.Client.MessagingConnection"/> class.
        /// </summary>
        /// <param name="innerClient">The definition for the underlying MQTT client needed by the connection.</param>
        /// <param name="topicEvaluator"> The object to evaluate topics against the MQTT client subscriptions.</param>
        /// <param name="topicGenerator"> The object to generate the topics to use. </param>
        /// <param name="serializer">The object to use for contents serialization.</param>
        /// <param name="credentials">The credentials used to connect to the messaging server.</param>
        /// <param name="configuration">The messaging configuration values.</param>
        public MessagingConnection (
            IMqttClient innerClient,
            IMqttTopicEvaluator topicEvaluator,
            ITopicGenerator topicGenerator,
            IMessagingSerializer serializer,
            MqttClientCredentials credentials,
            MessagingConfiguration configuration)
        {
            this.topicEvaluator = topicEvaluator;
            this.topicGenerator = topicGenerator;
            this.serializer = serializer;
            this.credentials = credentials;
            this.configuration = configuration;

            MqttClient = innerClient;
            // Unsubscribed in DisposeAsync, so the handler lives exactly as long as this
            // connection.
            MqttClient.Disconnected += OnClientDisconnected;
        }

        /// <summary>
        /// Occurs when the client is disconnected from the messaging server.
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs> Disconnected;

        /// <summary>
        /// Gets a value indicating whether this client is currently connected to the messaging server.
        /// </summary>
        /// <value><c>true</c> if is connected; otherwise, <c>false</c>.</value>
        public bool IsConnected => (Client != null) && Client.IsConnected;

        /// <summary>
        /// Gets the messaging client instance associated to this connection.
        /// </summary>
        /// <value>The client session associated to this connection.</value>
        public IMessagingClient Client { get; private set; }

        /// <summary>
        /// Gets the MQTT client instance associated with this connection.
        /// </summary>
        /// <value>The underlying MQTT client.</value>
        public IMqttClient MqttClient { get; }

        /// <summary>
        /// Connects this client to the specified messaging server.
        /// </summary>
        /// <returns>The task instance handling this operation.</returns>
        /// <param name="cleanSession">If set to <c>false</c> the server will store all QoS 1 and QoS 2 messages for this client once it is connected. 
        /// See <a href="https://docs.oasis-open.org/mqtt/mqtt/v3.1.1/os/mqtt-v3.1.1-os.html#_Toc385349243"/>.</param>
        public async Task<IMessagingClient> ConnectAsync(bool cleanSession = true)
        {
            CheckDisposed();

            // IsConnected checks the messaging client, which exists only after a successful
            // connect. A previous failed attempt therefore does not block this check.
            if (IsConnected)
            {
                //We are either connected or connecting --> We can not open a new connection
                throw new MessagingException(Properties.Resources.MessagingConnection_ClientAlreadyConnected);
            }

            try
            {
                string lastWillMessageContent = MessagingContext.GetLastWillMessage(credentials.ClientId);
                var lastWillMessage = System.Text.Encoding.UTF8.GetBytes(lastWillMessageContent);
                // The server publishes this message on LastWillTopic if the client drops without a
                // clean disconnect. It is sent at least once and is not retained for later
                // subscribers.
                var lastWill = new MqttLastWill(MessagingContext.LastWillTopic, MqttQualityOfService.AtLeastOnce, retain: false, message: lastWillMessage);
                await MqttClient.ConnectAsync(credentials, lastWill, cleanSession).ConfigureAwait(false);

                // Created only after the MQTT connect succeeds, so a failure leaves Client null
                // and IsConnected false.
                Client = new MessagingClient(MqttClient, topicEvaluator, topicGenerator, serializer, configuration);
                return Client;
            }
            catch (MqttClientException ex)
            {
                string message = string.Empty;

                if ((ex.InnerException != null) && (ex.InnerException is TimeoutException))
                {
                    message = string.Format(Properties.Resources.MessagingConnection_ConnectionIncomplete, credentials.ClientId);
                }
                else
                {
                    message = string.Format(Properties.Resources.MessagingConnection_UnderlyingClientError, credentials.ClientId);
                }

                tracer.Error(ex, message);

                // We don't know the state of our MQTT connection so it may be leaking.
                await DisconnectAsync().ConfigureAwait(false);

                // DisconnectAsync has disposed this connection by now, so a retry on the same
                // instance throws ObjectDisposedException. A new connection is needed.
                throw new MessagingException(message, ex);
            }
        }

        /// <summary>
        /// Disconnects this client from the messaging server.
        /// </summary>
        /// <returns>The task instance handling this operation.</returns>
        public async Task DisconnectAsync()
        {
            await DisposeAsync(true).ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Blocks the caller for the whole disconnect, including the wait of up to
        /// MessagingDisconnectTimeout for the disconnection event.
        /// </summary>
        void IDisposable.Dispose() => DisconnectAsync().Wait();

        /// <summary>
        /// Releases all resources used by this <see cref="Xamarin.Messaging.Client.MessagingConnection"/> object.
        /// </summary>
        /// <returns>The <see cref="Task"/> instance associated to this operation.</returns>
        protected virtual async Task DisposeAsync(bool disposing)
        {
            // Repeated calls are no-ops. A call with disposing false returns without marking the
            // instance disposed.
            if (disposed || !disposing)
            {
                return;
            }

            try
            {

                if ((MqttClient != null) && MqttClient.IsConnected)
                {
                    await MqttClient.DisconnectAsync().ConfigureAwait(false);
                    // The wait result is ignored. Cleanup continues whether the event arrived or
                    // the timeout elapsed.
                    await disconnectionSignal.WaitAsync(MessagingContext.MessagingDisconnectTimeout).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                tracer.Warn(e, Properties.Resources.MessagingConnection_Dispose_Error);
                // The inner client's disconnection event may never arrive here, so subscribers are
                // told directly that the disconnect ended in an error.
                Disconnected?.Invoke(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Error, e.Message));
            }
            finally
            {
                // Runs even when disconnecting failed, so later inner-client disconnections raise
                // no events on a disposed connection. disposed is set last so that all cleanup
                // steps run first.
                MqttClient.Disconnected -= OnClientDisconnected;
                Client?.Dispose();
                Client = null;
                disposed = true;
            }
        }

        private void CheckDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(MessagingConnection));
            }
        }
        private void OnClientDisconnected(object sender, MqttEndpointDisconnected e)
        {
            // Reasons not listed here raise no Disconnected event but still release the signal
            // below.
            switch (e.Reason)
            {
                case DisconnectedReason.RemoteDisconnected:
                    tracer.Verbose(Properties.Resources.MessagingConnection_Disconnected_Remote);
                    Disconnected?.Invoke(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.RemoteDisconnected, e.Message));
                    break;
                case DisconnectedReason.SelfDisconnected:
                    tracer.Verbose(Properties.Resources.MessagingConnection_Disconnected_Self);
                    Disconnected?.Invoke(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Closed, e.Message));
                    break;
                case DisconnectedReason.Error:
                    tracer.Verbose(Properties.Resources.MessagingConnection_Disconnected_Error, e.Message);
                    Disconnected?.Invoke(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Error, e.Message));
                    break;
            }
            // Released for every reason, so a pending wait in DisposeAsync ends as soon as the
            // inner client reports the disconnect.
            disconnectionSignal.TryRelease();
        }
    }
}
