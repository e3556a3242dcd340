/*
 * Decodes MQTT application messages with a framed payload and filters observable message streams
 * into one-way messages, requests, responses and errors. The frame is a 4-byte header length, the
 * serialized PayloadHeader, a 4-byte content length and then the content. A header with an empty
 * correlation id marks a one-way message, a non-empty id marks a request, and an id equal to the
 * awaited one marks a response. Error messages are recognized by topic, and their content is
 * deserialized as an Exception. Decoding failures are traced and become an empty header or a null
 * result rather than exceptions.
 */
using System;
using System.Linq;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Reactive.Linq;
using System.Runtime.ExceptionServices;
using Xamarin.Messaging.Client.Serialization;

namespace Xamarin.Messaging.Client
{
    public static class ApplicationMessageExtensions
    {
        private static readonly ITracer tracer = Tracer.Get(typeof(ApplicationMessageExtensions));

        /// <summary>
        /// True when the topic contains "/error/" anywhere, e.g. "svc/error/x"; a topic that only
        /// ends in "/error" does not match.
        /// </summary>
        public static bool IsError(this MqttApplicationMessage message)
        {
            return message.Topic.Contains("/error/");
        }

        public static PayloadHeader GetHeader(this MqttApplicationMessage message, IMessagingSerializer serializer)
        {
            return message.Payload.GetHeader(serializer);
        }

        /// <summary>
        /// Reads the header length from bytes 0-3 and deserializes that many bytes from offset 4. A
        /// payload shorter than four bytes, a bad length, a serializer error or a null result all
        /// yield an empty header, so callers never get null.
        /// </summary>
        public static PayloadHeader GetHeader(this byte[] payload, IMessagingSerializer serializer)
        {
            try
            {
                var headerLength = BitConverter.ToInt32(payload, 0);
                var headerBytes = payload.Bytes(4, headerLength);
                var header = serializer.Deserialize<PayloadHeader>(headerBytes);
                return header ?? new PayloadHeader().Empty();
            }
            catch (Exception ex)
            {
                tracer.Warn(ex, Properties.Resources.ApplicationMessageExtensions_HeaderSerializerError);
                return new PayloadHeader().Empty();
            }
        }

        public static T GetContent<T>(this MqttApplicationMessage message, IMessagingSerializer serializer)
            where T: class
        {
            var content = default(T);

            if (message.IsError())
                return content;

            try
            {
                var header = message.GetHeader(serializer);
                // The header holds a FullName, so the types must match exactly unless T is object.
                // An empty header carries object's assembly-qualified name, which does not equal a
                // FullName, so unframed payloads decode only as object.
                if (header.PayloadTypeName == typeof(T).FullName ||
                    typeof(T) == typeof(object))
                {
                    var payload = message.Payload;
                    // An empty header means no frame was read, so the whole payload is
                    // deserialized. Otherwise, with a header length of 20, the content length sits
                    // at bytes 24-27 and the content starts at 28 (8 + 20).
                    if (!header.IsEmpty())
                    {
                        var headerLength = BitConverter.ToInt32(message.Payload, 0);
                        var contentLength = BitConverter.ToInt32(message.Payload, 4 + headerLength);
                        var contentBytes = message.Payload.Bytes(8 + headerLength, contentLength);

                        payload = contentBytes;
                    }

                    content = serializer.Deserialize<T>(payload);
                }
                else
                {
                    tracer.Warn(Properties.Resources.ApplicationMessageExtensions_IncompatibleContentType, header.PayloadTypeName, typeof(T));
                }
                return content;
            }
            catch (Exception ex)
            {
                tracer.Warn(ex, Properties.Resources.ApplicationMessageExtensions_ContentSerializerError, message.Topic);
                return content;
            }
        }

        /// <summary>
        /// Skips the header by its length without deserializing it and decodes the content as an
        /// Exception; non-error topics and any decoding failure give null.
        /// </summary>
        public static Exception GetError(this MqttApplicationMessage message, IMessagingSerializer serializer)
        {
            if (!message.IsError())
                return null;

            try
            {
                var headerLength = BitConverter.ToInt32(message.Payload, 0);
                var contentLength = BitConverter.ToInt32(message.Payload, 4 + headerLength);
                var contentBytes = message.Payload.Bytes(8 + headerLength, contentLength);

                return serializer.Deserialize<Exception>(contentBytes);
            }
            catch (Exception ex)
            {
                tracer.Warn(ex, Properties.Resources.ApplicationMessageExtensions_ExceptionSerializerError, message.Topic);
                return null;
            }
        }

        /// <summary>
        /// Changes the header it is given; GetHeader always passes a new instance.
        /// </summary>
        private static PayloadHeader Empty(this PayloadHeader header)
        {
            header.CorrelationId = Guid.Empty;
            header.SenderId = string.Empty;
            header.PayloadTypeName = typeof(object).AssemblyQualifiedName;

            return header;
        }

        /// <summary>
        /// Checks for the exact values Empty() assigns, so a header that failed to parse counts as
        /// empty, and so does a real header holding the same values.
        /// </summary>
        private static bool IsEmpty(this PayloadHeader header)
        {
            return header.CorrelationId == Guid.Empty
                   && header.SenderId == String.Empty
                   && header.PayloadTypeName == typeof(object).AssemblyQualifiedName;
        }

        public static IObservable<MqttApplicationMessage> OfTopic(this IObservable<MqttApplicationMessage> receiver,
            string topic, IMqttTopicEvaluator topicEvaluator)
        {
            return receiver
                .Where(m => m != null)
                .Where(m => topicEvaluator.Matches(m.Topic, topic));
        }

        public static IObservable<MqttApplicationMessage> OfTopic(this IObservable<MqttApplicationMessage> receiver, string topic)
        {
            return receiver
                .Where(m => m != null)
                .Where(m => m.Topic == topic);
        }

        /// <summary>
        /// Keeps messages with an empty correlation id, including those whose header could not be
        /// read, then applies the predicate and drops null content, e.g. a payload of another type.
        /// The catch only guards building the query, because the lambdas run per notification.
        /// </summary>
        public static IObservable<T> OfMessage<T>(this IObservable<MqttApplicationMessage> receiver,
            IMessagingSerializer serializer, Func<MqttApplicationMessage, bool> predicate = null)
            where T : class
        {
            try
            {
                var requests = receiver
                    .Where(m => m.GetHeader(serializer).CorrelationId == Guid.Empty);

                if (predicate != null)
                    requests = requests.Where(predicate);

                var results = requests
                    .Select(m => m.GetContent<T>(serializer))
                    .Where(c => c != null);

                return results;
            }
            catch (Exception ex)
            {
                tracer.Warn(ex, ex.Message);
                return Observable.Empty<T>();
            }
        }

        /// <summary>
        /// Keeps messages with a non-empty correlation id. Content is not filtered, so a request
        /// whose payload type differs from T is emitted with null Content, and each field reads the
        /// header again.
        /// </summary>
        public static IObservable<IRequest<T>> OfRequest<T>(this IObservable<MqttApplicationMessage> receiver, 
            IMessagingSerializer serializer, Func<MqttApplicationMessage, bool> predicate = null)
            where T : class
        {
            try
            {
                var requests = receiver
                    .Where(m => m.GetHeader(serializer).CorrelationId != Guid.Empty);

                if (predicate != null)
                    requests = requests.Where(predicate);

                var results = requests
                    .Select(m => new Request<T>
                        {
                            SenderId = m.GetHeader(serializer).SenderId,
                            CorrelationId = m.GetHeader(serializer).CorrelationId,
                            Topic = m.Topic,
                            Content = m.GetContent<T>(serializer)
                        });

                return results;
            }
            catch (Exception ex)
            {
                tracer.Warn(ex, ex.Message);
                return Observable.Empty<IRequest<T>>();
            }
        }

        /// <summary>
        /// An error message throws inside Select, which Rx delivers as OnError and which ends the
        /// sequence. ExceptionDispatchInfo rethrows the deserialized exception with its original
        /// stack trace, and an error that cannot be decoded becomes a MessagingException naming the
        /// topic.
        /// </summary>
        public static IObservable<T> OfResponse<T>(this IObservable<MqttApplicationMessage> receiver,
            IMessagingSerializer serializer, Guid correlationId)
            where T : class
        {
            try
            {
                var responses = receiver
                    .Where(m => m.GetHeader(serializer).CorrelationId == correlationId)
                    .Select(m =>
                    {
                        if (m.IsError())
                        {
                            var error = m.GetError(serializer) ?? new Exceptions.MessagingException(
                                string.Format(Properties.Resources.ApplicationMessageExtensions_ExceptionSerializerError, m.Topic));
                            var capturedException = ExceptionDispatchInfo.Capture(error);
                            capturedException.Throw();
                        }

                        return m.GetContent<T>(serializer);
                    })
                    .Where(c => c != null);

                return responses;
            }
            catch (Exception ex)
            {
                tracer.Warn(ex, ex.Message);
                return Observable.Empty<T>();
            }
        }

        /// <summary>
        /// The predicate runs after the topic test, and error messages whose exception cannot be
        /// decoded are skipped.
        /// </summary>
        public static IObservable<Exception> OfError(this IObservable<MqttApplicationMessage> receiver, 
            IMessagingSerializer serializer, Func<MqttApplicationMessage, bool> predicate = null)
        {
            try
            {
                var messages = receiver
                    .Where(m => m.IsError());

                if (predicate != null)
                    messages = messages.Where(predicate);

                var errors = messages
                    .Select(m => m.GetError(serializer))
                    .Where(e => e != null);

                return errors;
            }
            catch (Exception ex)
            {
                tracer.Warn(ex, ex.Message);
                return Observable.Empty<Exception>();
            }
        }
    }
}
