using System;
using System.Net.Mqtt;
using System.Reactive.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Client.Properties;
using System.Globalization;
using System.Net.Mqtt.Sdk;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// Defines the <see cref="MessagingClient"/> class
    /// </summary>
    public class MessagingClient : IMessagingClient
    {
        private readonly MessagingConfiguration configuration;
        private readonly ITopicGenerator topicGenerator;
        private readonly IMessagingSerializer serializer;

        private IMqttClient innerClient;
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessagingClient"/> class.
        /// </summary>
        /// <param name="innerClient">The innerClient<see cref="IMqttClient"/>.</param>
        /// <param name="topicEvaluator">The topicEvaluator<see cref="IMqttTopicEvaluator"/></param>
        /// <param name="topicGenerator">The topicsGenerator<see cref="ITopicGenerator"/></param>
        /// <param name="serializer">The serializer<see cref="IMessagingSerializer"/></param>
        /// <param name="configuration">The configuration<see cref="MessagingConfiguration"/></param>
        public MessagingClient(IMqttClient innerClient, IMqttTopicEvaluator topicEvaluator, 
            ITopicGenerator topicGenerator, IMessagingSerializer serializer, MessagingConfiguration configuration)
        {
            this.innerClient = innerClient;
            this.configuration = configuration;
            this.topicGenerator = topicGenerator;
            this.serializer = serializer;

            // The receiver shares the same inner client, so both see the same connection and are
            // disposed together.
            Receiver = new MessagingReceiver(this.innerClient, topicEvaluator, this.topicGenerator, 
                this.serializer, this.configuration);
        }

        /// <summary>
        /// Occurs when a message is sent and it cannot be dispatched.
        /// </summary>
        public event EventHandler<MessageUndelivered> MessageUndelivered;

        /// <summary>
        /// Gets the Id
        /// </summary>
        public string Id => innerClient?.Id;

        /// <summary>
        /// Gets a value indicating whether IsConnected
        /// </summary>
        public bool IsConnected => innerClient == null ? false : innerClient.IsConnected;

        /// <summary>
        /// Gets the Receiver
        /// </summary>
        public IMessagingReceiver Receiver { get; }

        /// <summary>
        /// Publishes a message in the specified topic.
        /// </summary>
        /// <typeparam name="T">The message type</typeparam>
        /// <param name="message">The message to publish</param>
        /// <param name="topic">The topic</param>
        /// <param name="priority">Message priority</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="correlationId">CorrelationId</param>
        /// <returns><see cref="Task"/></returns>
        public async Task SendAsync<T>(T message, string topic, MessagePriority priority, bool retain = false, Guid correlationId = default)
            where T : class
        {
            // This runs outside the try, so a disposed or disconnected client surfaces as
            // ObjectDisposedException or MessagingException directly, without the send error being
            // traced.
            ValidateState();

            // Id is read once so the message header and any error text name the same sender.
            var senderId = Id;

            try
            {
                var builder = new ApplicationMessageBuilder(serializer);

                // The topic comes from the generator, which receives both the given topic and the
                // message, so the published topic may differ from the argument.
                builder.BuildTopic(topicGenerator.GetTopic(topic, message));
                builder.BuildSenderId(senderId);

                // Guid.Empty (the default) means no correlation id is written to the message.
                if (correlationId != default)
                    builder.BuildCorrelationId(correlationId);

                builder.BuildContent(message);

                var msg = builder.GetMessage();

                tracer.Verbose(Resources.MessagingClient_SendingMessage, typeof(T).FullName, msg.Topic);
                await innerClient.PublishAsync(msg, priority.AsQualityOfService(), retain).ConfigureAwait(false);
            }
            catch (AggregateException ex)
            {
                // An AggregateException is unwrapped so the MessagingException carries its inner
                // exception rather than the aggregate itself.
                var error = string.Format(Resources.MessagingClient_SendError, senderId, topic);
                tracer.Error(ex.InnerException, error);
                var messagingException = new MessagingException(error, ex.InnerException);
                var edi = ExceptionDispatchInfo.Capture(messagingException);
                edi.Throw();
            }
            catch (Exception ex)
            {
                // Any other failure, including one from the serializer or topic generator, is
                // traced and wrapped in a MessagingException.
                var error = string.Format(Resources.MessagingClient_SendError, senderId, topic);
                tracer.Error(ex, error);
                throw new MessagingException(error, ex);
            }
        }

        /// <summary>
        /// Publishes a message in the specified topic.
        /// The priority will be set by default in <see cref="MessagingConfiguration"/>
        /// </summary>
        /// <typeparam name="T">The message type</typeparam>
        /// <param name="message">The message to publish</param>
        /// <param name="topic">The topic</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="correlationId">CorrelationId</param>
        /// <returns><see cref="Task"/></returns>
        public Task SendAsync<T>(T message, string topic, bool retain = false, Guid correlationId = default)
            where T : class => SendAsync(message, topic, configuration.DefaultMessagePriority, retain, correlationId);

        /// <summary>
        /// Publishes a message with the topic automatically generated by convention.
        /// </summary>
        /// <typeparam name="T">The message type</typeparam>
        /// <param name="message">The message to publish</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="correlationId">CorrelationId</param>
        /// <returns><see cref="Task"/></returns>
        public Task SendAsync<T>(T message, bool retain = false, Guid correlationId = default)
            where T : class => SendAsync(message, topicGenerator.GetPublishTopic<T>(),
                GetContractPriority<T>(), retain, correlationId);

        /// <summary>
        /// Posts a message and returns the response.
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <typeparam name="TResponse">The response message type</typeparam>
        /// <param name="message">The message to post</param>
        /// <param name="topic">The topic</param>
        /// <param name="priority">Message priority</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="timeoutSecs">The timeout in seconds, or -1 for waiting indefinitely</param>
        /// <returns>The response message</returns>
        public Task<TResponse> PostAsync<TRequest, TResponse>(TRequest message, string topic, MessagePriority priority, bool retain = false, int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class => PostAsync<TRequest, TResponse>(message, topic, priority, CancellationToken.None, retain, timeoutSecs);

        /// <summary>
        /// Posts a message and returns the response.
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <typeparam name="TResponse">The response message type</typeparam>
        /// <param name="message">The message to post</param>
        /// <param name="topic">The topic</param>
        /// <param name="priority">Message priority</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="timeoutSecs">The timeout in seconds, or -1 for waiting indefinitely</param>
        /// <returns>The response message</returns>
        public async Task<TResponse> PostAsync<TRequest, TResponse>(TRequest message, string topic, MessagePriority priority, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class
        {
            // This runs before the try, so these state errors are not wrapped or traced by the
            // catches below.
            ValidateState();

            // A timeout of 0 means the configured default. -1 is kept and later passed through as
            // an infinite wait.
            timeoutSecs = timeoutSecs == 0 ? configuration.DefaultWaitingTimeoutSecs : timeoutSecs;

            IDisposable subscription = default;
            // The semaphore starts at 0 and has a maximum of 1, so the first of response, error or
            // completion wakes the waiter. Later signals cannot raise the count past 1.
            var responseSignal = new SemaphoreSlim(0, 1);

            // Id is captured once so the request header, the response receiver and all error texts
            // use the same sender id.
            var senderId = Id;
            // The request topic is computed before the try so every catch can name it in its error
            // text.
            var requestTopic = topicGenerator.GetTopic(topic, message);

            try
            {
                TResponse response = default;
                ExceptionDispatchInfo errorInfo = default;

                // Cancellation is checked before each step that has side effects: the receiver,
                // the publish and the wait.
                cancellationToken.ThrowIfCancellationRequested();

                // A fresh correlation id per call ties the response to this request. The same id
                // goes into the receiver below and into the request header.
                var correlationId = Guid.NewGuid();

                // The response receiver is obtained and subscribed before the request is
                // published, so a reply that arrives right after publishing is not missed.
                var receiver = await Receiver.GetResponseReceiver<TResponse>(requestTopic, senderId, correlationId).ConfigureAwait(false);

                subscription = receiver.Stream.Subscribe(r =>
                {
                    // The callbacks only store state and signal. The checks after the wait decide
                    // what the caller gets.
                    response = r;
                    responseSignal.TryRelease();
                }, ex =>
                {
                    // The remote error is captured here and rethrown on the caller's side with its
                    // original stack trace.
                    errorInfo = ExceptionDispatchInfo.Capture(ex);
                    responseSignal.TryRelease();
                }, () => responseSignal.TryRelease());

                var builder = new ApplicationMessageBuilder(serializer);

                builder.BuildTopic(requestTopic);
                builder.BuildSenderId(senderId);
                builder.BuildCorrelationId(correlationId);
                builder.BuildContent(message);

                var msg = builder.GetMessage();

                tracer.Verbose(Resources.MessagingClient_SendingRequest, typeof(TRequest).FullName, msg.Topic);

                cancellationToken.ThrowIfCancellationRequested();

                // If cancellation comes after this publish, the request has already gone out. Only
                // the wait for its response is abandoned.
                await innerClient.PublishAsync(msg, priority.AsQualityOfService(), retain).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();

                // Seconds become milliseconds for SemaphoreSlim.WaitAsync, e.g. 30 becomes 30000.
                // -1 is left as is, which WaitAsync treats as infinite.
                var timeout = timeoutSecs == -1 ? timeoutSecs : timeoutSecs * 1000;

                // Cancellation while waiting throws OperationCanceledException. It is wrapped in a
                // MessagingException below.
                var received = await responseSignal.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);

                // The order of these checks matters. A timeout wins first, then a remote error,
                // then a missing response.
                if (!received) throw new TimeoutException();
                if (errorInfo != null) errorInfo.Throw();
                // A null response means the stream completed without delivering a value.
                if (response is null)
                {
                    var publishError = string.Format(Resources.MessagingClient_PublishIncomplete, senderId, requestTopic);
                    throw new ClientDisconnectedException(publishError);
                }

                tracer.Verbose(Resources.MessagingClient_ReceivedResponse, typeof(TRequest).FullName, receiver.Topic);
                return response;
            }
            catch (ReceiverNotFoundException)
            {
                tracer.Error(Resources.MessagingClient_ReceiverNotFound, senderId, requestTopic);
                // MessageUndelivered is raised only when no receiver was found. The event fires
                // before the exception is rethrown.
                MessageUndelivered?.Invoke(this, new MessageUndelivered
                {
                    SenderId = senderId,
                    Topic = requestTopic
                });
                throw;
            }
            catch (ClientDisconnectedException ex)
            {
                tracer.Error(ex, ex.Message);
                throw;
            }
            catch (MessagingRemoteException ex)
            {
                tracer.Error(ex, Resources.MessagingClient_PublishReceiverError, requestTopic, senderId);
                throw;
            }
            catch (OperationCanceledException ex)
            {
                var error = string.Format(Resources.MessagingClient_PostCancelled, senderId, requestTopic);
                tracer.Warn(ex, error);
                throw new MessagingException(error, ex);
            }
            catch (TimeoutException ex)
            {
                var error = string.Format(Resources.MessagingClient_PostTimeout, senderId, requestTopic);
                tracer.Error(ex, error);
                throw new MessagingException(error, ex);
            }
            catch (Exception ex)
            {
                var error = string.Format(Resources.MessagingClient_PostError, senderId, requestTopic);
                tracer.Error(ex, error);
                throw new MessagingException(error, ex);
            }
            finally
            {
                subscription?.Dispose();
                responseSignal.Dispose();
            }
        }

        /// <summary>
        /// Posts a message and returns the response.
        /// The priority will be set by default in <see cref="MessagingConfiguration"/>
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <typeparam name="TResponse">The response message type</typeparam>
        /// <param name="message">The message to post</param>
        /// <param name="topic">The topic</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="timeoutSecs">The timeout in seconds, or -1 for waiting indefinitely</param>
        /// <returns>The response message</returns>
        public Task<TResponse> PostAsync<TRequest, TResponse>(TRequest message, string topic, bool retain = false, int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class => PostAsync<TRequest, TResponse>(message, topic, configuration.DefaultMessagePriority, retain, timeoutSecs);

        /// <summary>
        /// Posts a message and returns the response.
        /// The priority will be set by default in <see cref="MessagingConfiguration"/>
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <typeparam name="TResponse">The response message type</typeparam>
        /// <param name="message">The message to post</param>
        /// <param name="topic">The topic</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="timeoutSecs">The timeout in seconds, or -1 for waiting indefinitely</param>
        /// <returns>The response message</returns>
        public Task<TResponse> PostAsync<TRequest, TResponse>(TRequest message, string topic, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class => PostAsync<TRequest, TResponse>(message, topic, configuration.DefaultMessagePriority, cancellationToken, retain, timeoutSecs);

        /// <summary>
        /// Posts a message, with the topic automatically generated by convention, and returns the response.
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <typeparam name="TResponse">The response message type</typeparam>
        /// <param name="message">The message to post</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="timeoutSecs">The timeout in seconds, or -1 for waiting indefinitely</param>
        /// <returns>The response message</returns>
        public Task<TResponse> PostAsync<TRequest, TResponse>(TRequest message, bool retain = false, int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class => PostAsync<TRequest, TResponse>(message, topicGenerator.GetPublishTopic<TRequest>(),
                GetContractPriority<TRequest>(), retain, timeoutSecs);

        /// <summary>
        /// Posts a message, with the topic automatically generated by convention, and returns the response.
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <typeparam name="TResponse">The response message type</typeparam>
        /// <param name="message">The message to post</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="timeoutSecs">The timeout in seconds, or -1 for waiting indefinitely</param>
        /// <returns>The response message</returns>
        public Task<TResponse> PostAsync<TRequest, TResponse>(TRequest message, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class => PostAsync<TRequest, TResponse>(message, topicGenerator.GetPublishTopic<TRequest>(),
                GetContractPriority<TRequest>(), cancellationToken, retain, timeoutSecs);

        /// <summary>
        /// Posts a message. Use this overload when no data is being expected as a response.
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <param name="request">The request</param>
        /// <param name="topic">The topic</param>
        /// <param name="priority">Message priority</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="timeoutSecs">The timeout in seconds to wait</param>
        /// <returns><see cref="Task"/></returns>
        public Task PostAsync<TRequest>(TRequest request, string topic, MessagePriority priority, bool retain = false, int timeoutSecs = 0)
            where TRequest : class => PostAsync<TRequest, object>(request, topic, priority, retain, timeoutSecs);

        /// <summary>
        /// Posts a message. Use this overload when no data is being expected as a response.
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <param name="request">The request</param>
        /// <param name="topic">The topic</param>
        /// <param name="priority">Message priority</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="timeoutSecs">The timeout in seconds to wait</param>
        /// <returns><see cref="Task"/></returns>
        public Task PostAsync<TRequest>(TRequest request, string topic, MessagePriority priority, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TRequest : class => PostAsync<TRequest, object>(request, topic, priority, cancellationToken, retain, timeoutSecs);

        /// <summary>
        /// Posts a message. Use this overload when no data is being expected as a response.
        /// The priority will be set by default in <see cref="MessagingConfiguration"/>
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <param name="request">The request</param>
        /// <param name="topic">The topic</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="timeoutSecs">The timeout in seconds to wait</param>
        /// <returns><see cref="Task"/></returns>
        public Task PostAsync<TRequest>(TRequest request, string topic, bool retain = false, int timeoutSecs = 0)
            where TRequest : class => PostAsync<TRequest, object>(request, topic, retain, timeoutSecs);

        /// <summary>
        /// Posts a message. Use this overload when no data is being expected as a response.
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <param name="request">The request</param>
        /// <param name="topic">The topic</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="timeoutSecs">The timeout in seconds to wait</param>
        /// <returns><see cref="Task"/></returns>
        public Task PostAsync<TRequest>(TRequest request, string topic, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TRequest : class => PostAsync<TRequest, object>(request, topic, cancellationToken, retain, timeoutSecs);

        /// <summary>
        /// Posts a message. Use this overload when no data is being expected as a response.
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <param name="request">The request</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="timeoutSecs">The timeout in seconds to wait</param>
        /// <returns><see cref="Task"/></returns>
        public Task PostAsync<TRequest>(TRequest request, bool retain = false, int timeoutSecs = 0)
            where TRequest : class => PostAsync<TRequest, object>(request, retain, timeoutSecs);

        /// <summary>
        /// Posts a message. Use this overload when no data is being expected as a response.
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <param name="request">The request</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <param name="retain">MQTT Retain message</param>
        /// <param name="timeoutSecs">The timeout in seconds to wait</param>
        /// <returns><see cref="Task"/></returns>
        public Task PostAsync<TRequest>(TRequest request, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TRequest : class => PostAsync<TRequest, object>(request, cancellationToken, retain, timeoutSecs);

        /// <summary>
        /// Replies/responds a post message.
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <typeparam name="TResponse">The response message type</typeparam>
        /// <param name="request">The Request</param>
        /// <param name="priority">Message priority</param>
        /// <param name="replyFunctionAsync">The reply function</param>
        /// <returns><see cref="Task"/></returns>
        public async Task ReplyAsync<TRequest, TResponse>(IRequest<TRequest> request, MessagePriority priority, Func<Task<TResponse>> replyFunctionAsync)
            where TRequest : class
            where TResponse : class
        {
            // As in the other sends, state errors are thrown before the try and are not reported
            // back to the requester.
            ValidateState();

            var senderId = Id;
            // The request must be a Request<TRequest>, since its correlation id, topic and sender
            // id are read below.
            var requestMessage = request as Request<TRequest>;
            // Declared outside the try so the catch can tell whether the failed reply was itself
            // an error reply.
            object response = null;

            try
            {
                var correlationId = requestMessage.CorrelationId;

                // If the reply function throws, response stays null. The catch then sends the
                // failure to the requester's error topic.
                response = await replyFunctionAsync().ConfigureAwait(false);

                // An Exception result goes to the requester's error topic and any other result to
                // its response topic. Both topics derive from the original request topic and the
                // requester's sender id.
                var replyTopic = response is Exception
                    ? topicGenerator.GetErrorTopic(requestMessage.Topic, requestMessage.SenderId)
                    : topicGenerator.GetResponseTopic(requestMessage.Topic, requestMessage.SenderId);

                var builder = new ApplicationMessageBuilder(serializer);

                builder.BuildTopic(replyTopic);
                builder.BuildSenderId(senderId);
                // The reply reuses the request's correlation id, so the requester's response
                // receiver can match it.
                builder.BuildCorrelationId(correlationId);
                builder.BuildContent(response);

                var msg = builder.GetMessage();

                tracer.Verbose(Resources.MessagingClient_SendingReply, typeof(TRequest).FullName, msg.Topic);

                // No retain flag is passed, unlike SendAsync and PostAsync.
                await innerClient.PublishAsync(msg, priority.AsQualityOfService()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Here the request topic is named, not the reply topic.
                var error = string.Format(Resources.MessagingClient_ReplyError, senderId, requestMessage.Topic);
                tracer.Error(ex, error);
                // An error that could not be sent is not answered with another one.
                if (response is Exception)
                    throw new MessagingException(error, ex);

                // A failed normal reply is reported to the requester as a MessagingRemoteException
                // rather than thrown locally. If that report is sent, this call completes without
                // throwing.
                var messagingException = new MessagingRemoteException(error, ex);
                // The error reply goes through ReplyAsync with an Exception response. If
                // publishing it fails too, that call throws instead of replying again, so there is
                // at most one extra attempt.
                await ThrowAsync(request, messagingException).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Replies/responds a post message.
        /// The priority will be set by default in <see cref="MessagingConfiguration"/>
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <typeparam name="TResponse">The response message type</typeparam>
        /// <param name="request">The Request</param>
        /// <param name="replyFunctionAsync">The reply function</param>
        /// <returns><see cref="Task"/></returns>
        public Task ReplyAsync<TRequest, TResponse>(IRequest<TRequest> request, Func<Task<TResponse>> replyFunctionAsync)
            where TRequest : class
            where TResponse : class => ReplyAsync(request, configuration.DefaultMessagePriority, replyFunctionAsync);

        /// <summary>
        /// Replies/responds a post message.
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <param name="request">The Request</param>
        /// <param name="priority">Message priority</param>
        /// <param name="replyActionAsync">The reply action</param>
        /// <returns><see cref="Task"/></returns>
        public async Task ReplyAsync<TRequest>(IRequest<TRequest> request, MessagePriority priority, Func<Task> replyActionAsync)
            where TRequest : class => await ReplyAsync<TRequest, object>(request, priority, async () =>
                            {
                                // The action's result is null, which is not an Exception, so a
                                // completed action sends a reply with null content to the response
                                // topic.
                                await replyActionAsync();
                                return null;
                            }).ConfigureAwait(false);

        /// <summary>
        /// Replies/responds a post message.
        /// The priority will be set by default in <see cref="MessagingConfiguration"/>
        /// </summary>
        /// <typeparam name="TRequest">The request message type</typeparam>
        /// <param name="request">The Request</param>
        /// <param name="replyActionAsync">The reply function</param>
        /// <returns><see cref="Task"/></returns>
        public Task ReplyAsync<TRequest>(IRequest<TRequest> request, Func<Task> replyActionAsync)
            where TRequest : class => ReplyAsync(request, configuration.DefaultMessagePriority, replyActionAsync);

        /// <summary>
        /// Throws an exception in a remote client.
        /// </summary>
        /// <typeparam name="T">The exception type</typeparam>
        /// <param name="exception">The exception</param>
        /// <returns><see cref="Task"/></returns>
        public async Task ThrowAsync<T>(T exception)
            where T : Exception
        {
            // Unlike the reply path, this error is not tied to any request: it has no correlation
            // id and goes to the error topic built from "xma" and this client's id.
            ValidateState();

            var senderId = Id;
            var errorTopic = topicGenerator.GetErrorTopic("xma", senderId);

            try
            {
                var builder = new ApplicationMessageBuilder(serializer);

                builder.BuildTopic(errorTopic);
                builder.BuildSenderId(senderId);
                builder.BuildContent(exception);

                var msg = builder.GetMessage();

                tracer.Verbose(Resources.MessagingClient_ThrowingException, exception.GetType().FullName, msg.Topic);

                // Errors are always published at least once, whatever the default priority.
                await innerClient.PublishAsync(msg, MqttQualityOfService.AtLeastOnce).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var error = string.Format(Resources.MessagingClient_ThrowError, senderId, errorTopic);
                tracer.Error(ex, error);
                throw new MessagingException(error, ex);
            }
        }

        /// <summary>
        /// The Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The Dispose
        /// </summary>
        /// <param name="disposing">The disposing<see cref="bool"/></param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing once the client is disposed.
            if (disposed)
                return;

            // The flag is set only on the disposing path, so a call with false leaves the client
            // usable and a later Dispose(true) still runs.
            if (disposing)
            {
                // The receiver, created over the inner client, is disposed before that client.
                Receiver?.Dispose();
                innerClient?.Dispose();
                disposed = true;
            }
        }

        /// <summary>
        /// The ValidateState
        /// </summary>
        private void ValidateState()
        {
            // The disposed check comes first, so a disposed client reports ObjectDisposedException
            // rather than a disconnection error.
            if (disposed)
                throw new ObjectDisposedException(nameof(MessagingClient));

            // A null inner client counts as disconnected. Id is then null in the message.
            if (innerClient is null || !innerClient.IsConnected)
                throw new MessagingException(string.Format(CultureInfo.CurrentCulture, Resources.MessagingClient_UnderlyingClientDisconnected, Id));
        }

        /// <summary>
        /// The ThrowAsync
        /// </summary>
        /// <typeparam name="TRequest">.</typeparam>
        /// <param name="request">The request<see cref="IRequest{TRequest}"/></param>
        /// <param name="exception">The exception<see cref="Exception"/></param>
        /// <returns>The <see cref="Task"/></returns>
        private Task ThrowAsync<TRequest>(IRequest<TRequest> request, Exception exception)
            where TRequest : class => ReplyAsync<TRequest, Exception>(request, MessagePriority.Medium, async () =>
                {
                    // The exception is returned as the reply value, not thrown, which makes
                    // ReplyAsync choose the error topic. Error replies always use Medium priority,
                    // whatever the failed reply used.
                    return await Task.Run(() => exception);
                });

        /// <summary>
        /// The GetContractPriority
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns><see cref="MessagePriority"/></returns>
        private MessagePriority GetContractPriority<T>() => MessageTypeExtensions.GetPublishPriority(typeof(T));

        private static readonly ITracer tracer = Tracer.Get<MessagingClient>();
    }
}
