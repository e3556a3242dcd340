using System;
using System.Collections.Concurrent;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Threading;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// Client message receiver
    /// </summary>
    public class MessagingReceiver : IMessagingReceiver, ITopicSubscriber
    {
        private readonly IMqttClient innerClient;
        private readonly IMqttTopicEvaluator topicEvaluator;
        private readonly ITopicGenerator topicGenerator;
        private readonly IMessagingSerializer serializer;
        private readonly MessagingConfiguration configuration;
        /// <summary>
        /// Used as a concurrent set, with key and value both the topic, that records topics already
        /// subscribed on the inner client.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> topics;

        private bool disposed;

        public MessagingReceiver(
            IMqttClient innerClient,
            IMqttTopicEvaluator topicEvaluator,
            ITopicGenerator topicGenerator,
            IMessagingSerializer serializer,
            MessagingConfiguration configuration)
        {
            this.innerClient = innerClient;
            this.topicEvaluator = topicEvaluator;
            this.topicGenerator = topicGenerator;
            this.serializer = serializer;
            this.configuration = configuration;

            topics = new ConcurrentDictionary<string, string>();
        }

        /// <summary>
        /// Gets topic observable for the specified topic
        /// </summary>
        /// <typeparam name="T">Message type</typeparam>
        /// <param name="topic">The topic to observe</param>
        /// <param name="priority">Message priority</param>
        /// <returns>Topic observable</returns>
        public async Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>(string topic, MessagePriority priority)
            where T : class
        {
            // Throws if this receiver is disposed or the inner client is disconnected, before any
            // subscription is attempted.
            ValidateState();
            await SubscribeAsync(topic, priority)
                .ConfigureAwait(false);

            // Filters the client's shared message stream to this topic through the topic
            // evaluator, deserializes the messages and drops null results.
            var receiver = innerClient.MessageStream
                .OfTopic(topic, topicEvaluator)
                .OfMessage<T>(serializer)
                .Where(m => m != null);

            return new TopicReceiver<T>(topic, receiver);
        }

        /// <summary>
        /// Gets topic observable for the specified topic with default priority
        /// </summary>
        /// <typeparam name="T">Message type</typeparam>
        /// <param name="topic">The topic to observe</param>
        /// <returns>Topic observable</returns>
        public Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>(string topic)
            where T : class
        {
            return GetMessageReceiverAsync<T>(topic, configuration.DefaultMessagePriority);
        }

        /// <summary>
        /// Gets topic observable for the specified type
        /// </summary>
        /// <typeparam name="T">Type of the topic message</typeparam>
        /// <returns>Topic observable</returns>
        public Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>()
            where T : class
        {
            // The topic comes from the generator, and the priority is the one declared for the
            // contract type T rather than the configured default.
            return GetMessageReceiverAsync<T>(topicGenerator.GetSubscribeTopic<T>(), GetContractPriority<T>());
        }

        /// <summary>
        /// Gets request observable for the specified topic
        /// </summary>
        /// <typeparam name="T">Message type</typeparam>
        /// <param name="topic">The topic to observe</param>
        /// <param name="priority">Message priority</param>
        /// <returns>Request observable</returns>
        public async Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>(string topic, MessagePriority priority)
            where T : class
        {
            ValidateState();
            await SubscribeAsync(topic, priority)
                .ConfigureAwait(false);

            // Requests whose Content is null are dropped.
            var receiver = innerClient.MessageStream
                .OfTopic(topic, topicEvaluator)
                .OfRequest<T>(serializer)
                .Where(r => r.Content != null);

            return new TopicReceiver<IRequest<T>>(topic, receiver);
        }

        /// <summary>
        /// Gets request observable for the specified topic with default priority
        /// </summary>
        /// <typeparam name="T">Message type</typeparam>
        /// <param name="topic">The topic to observe</param>
        /// <returns>Request observable</returns>
        public Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>(string topic)
            where T : class
        {
            return GetRequestReceiverAsync<T>(topic, configuration.DefaultMessagePriority);
        }

        /// <summary>
        /// Gets request observable for the specified type
        /// </summary>
        /// <typeparam name="T">Type of the topic message</typeparam>
        /// <returns>Request observable</returns>
        public Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>()
            where T : class
        {
            return GetRequestReceiverAsync<T>(topicGenerator.GetSubscribeTopic<T>(), GetContractPriority<T>());
        }

        /// <summary>
        /// Gets response observable
        /// </summary>
        /// <typeparam name="T">Response message type</typeparam>
        /// <param name="topic">The topic to observe for response</param>
        /// <param name="clientId">The client identifier</param>
        /// <param name="correlationId">The correlation identifier</param>
        /// <param name="priority">Message priority</param>
        /// <returns>Response observable</returns>
        public async Task<ITopicReceiver<T>> GetResponseReceiver<T>(string topic, string clientId, Guid correlationId, MessagePriority priority)
            where T : class
        {
            ValidateState();
            // The response topic is clientId, one MQTT single-level wildcard, then the topic. For
            // example, clientId "ide1" and topic "build" give "ide1/+/build", which matches
            // "ide1/agent/build".
            var responseTopic = $"{clientId}/+/{topic}";
            await SubscribeAsync(responseTopic, priority)
                .ConfigureAwait(false);

            var receiver = innerClient.MessageStream
                .OfTopic(responseTopic, topicEvaluator)
                .OfResponse<T>(serializer, correlationId);

            return new TopicReceiver<T>(responseTopic, receiver);
        }

        /// <summary>
        /// Gets response observable
        /// </summary>
        /// <typeparam name="T">Response message type</typeparam>
        /// <param name="topic">The topic to observe for response</param>
        /// <param name="clientId">The client identifier</param>
        /// <param name="correlationId">The correlation identifier</param>
        /// <returns>Response observable</returns>
        public Task<ITopicReceiver<T>> GetResponseReceiver<T>(string topic, string clientId, Guid correlationId)
            where T : class
        {
            return GetResponseReceiver<T>(topic, clientId, correlationId, configuration.DefaultMessagePriority);
        }

        /// <summary>
        /// Gets receiver of last will messages
        /// </summary>
        /// <returns>Last will observable</returns>
        public async Task<ITopicReceiver<string>> GetLastWillReceiverAsync()
        {
            ValidateState();
            var topic = MessagingContext.LastWillTopic;
            await SubscribeAsync(topic, configuration.DefaultMessagePriority)
                .ConfigureAwait(false);

            // Last-will payloads are decoded as UTF-8 text, not passed through the serializer.
            var receiver = innerClient.MessageStream
                .OfTopic(topic, topicEvaluator)
                .Select(m => Encoding.UTF8.GetString(m.Payload));

            return new TopicReceiver<string>(topic, receiver);
        }

        /// <summary>
        /// Gets receiver of exceptions
        /// </summary>
        /// <param name="clientId">Client identifier</param>
        /// <returns>Exception observable</returns>
        public async Task<ITopicReceiver<Exception>> GetExceptionReceiverAsync(string clientId)
        {
            ValidateState();
            // "+" from the overload below matches the error topic of any single client id.
            var topic = topicGenerator.GetErrorTopic("xma", clientId);
            // Error topics always use Medium priority, not the configured default.
            await SubscribeAsync(topic, MessagePriority.Medium)
                .ConfigureAwait(false);

            var receiver = innerClient.MessageStream
                .OfTopic(topic, topicEvaluator)
                .OfError(serializer)
                .Where(e => e != null);

            return new TopicReceiver<Exception>(topic, receiver);
        }

        /// <summary>
        /// Gets receiver of exceptions
        /// </summary>
        /// <returns>Exception observable</returns>
        public Task<ITopicReceiver<Exception>> GetExceptionReceiverAsync()
        {
            return GetExceptionReceiverAsync("+");
        }

        private MessagePriority GetContractPriority<T>()
            where T : class
        {
            return typeof(T).GetSubscribePriority();
        }

        public async Task SubscribeAsync(string topic, MessagePriority priority)
        {
            // An already recorded topic returns at once, and the priority of later calls for that
            // topic is ignored.
            if (topics.ContainsKey(topic))
            {
                return;
            }

            try
            {
                await innerClient.SubscribeAsync(topic, priority.AsQualityOfService())
                    .ConfigureAwait(false);

                // The topic is recorded only after the inner subscribe succeeds, so a failed
                // subscribe can be retried.
                topics.TryAdd(topic, topic);
            }
            catch (Exception e)
            {
                var message = string.Format(Resources.MessagingReceiver_SubscribeError, topic);
                // Any failure is rethrown as a MessagingException whose message includes the
                // topic.
                throw new MessagingException(message, e);
            }
        }

        public async Task UnsubscribeAsync(string topic)
        {
            // While disconnected, this returns without unsubscribing and the topic stays recorded.
            if (!innerClient.IsConnected)
            {
                return;
            }

            try
            {
                await innerClient.UnsubscribeAsync(topic)
                    .ConfigureAwait(false);

                topics.TryRemove(topic, out _);
            }
            catch (Exception e)
            {
                var message = string.Format(Resources.MessagingReceiver_UnsubscribeError, topic);
                throw new MessagingException(message, e);
            }
        }

        public void Dispose()
        {
            // Dispose returns immediately. The unsubscribes run asynchronously, and disposed
            // becomes true only after they finish.
            DisposeAsync(true)
                .FireAndForget();

            GC.SuppressFinalize(this);
        }

        protected virtual async Task DisposeAsync(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (!disposing)
            {
                return;
            }

            // Each topic's failure is swallowed so the remaining topics are still unsubscribed.
            // ConcurrentDictionary allows removal during this enumeration.
            foreach (var topic in topics)
            {
                try
                {
                    await UnsubscribeAsync(topic.Key)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // ignored
                }
            }

            // Clear also drops topics that stayed recorded because the client was disconnected or
            // unsubscribing failed.
            topics.Clear();

            disposed = true;
        }

        private void ValidateState()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            if (!innerClient.IsConnected)
            {
                throw new MessagingException(Resources.MessagingReceiver_UnderlyingClientDisconnected);
            }
        }
    }
}
