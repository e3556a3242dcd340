/*
 * Assembles an MQTT application message from a topic, sender id, correlation id and content, each
 * set by its own Build call. GetMessage then validates the topic and sender id, which must both be
 * set beforehand; the correlation id stays Guid.Empty if never set. The payload is a
 * length-prefixed serialized header followed by a length-prefixed serialized body, both produced
 * by the injected serializer.
 */
using System;
using System.Collections.Generic;
using System.Net.Mqtt;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client
{
    public class ApplicationMessageBuilder : IApplicationMessageBuilder
    {
        private readonly IMessagingSerializer serializer;
        private string topic;
        private string senderId;
        private Guid correlationId;
        private object content;
        private string payloadTypeName;

        public ApplicationMessageBuilder(IMessagingSerializer serializer) => this.serializer = serializer;

        public void BuildTopic(string topic) => this.topic = topic;

        public void BuildSenderId(string senderId) => this.senderId = senderId;

        public void BuildCorrelationId(Guid correlationId) => this.correlationId = correlationId;

        public void BuildContent(object content)
        {
            // Null content becomes a bare object, so a type name ("System.Object") is still
            // recorded in the header.
            this.content = content ?? new object();
            payloadTypeName = this.content.GetType().FullName;
        }

        public MqttApplicationMessage GetMessage()
        {
            if (string.IsNullOrEmpty(topic))
                throw new MessagingException(Resources.ApplicationMessageBuilder_TopicRequired);

            if (string.IsNullOrEmpty(senderId))
                throw new MessagingException(Resources.ApplicationMessageBuilder_SenderIdRequired);

            var header = new PayloadHeader
            {
                SenderId = senderId,
                CorrelationId = correlationId,
                PayloadTypeName = payloadTypeName
            };

            var headerContent = serializer.Serialize(header);
            var payloadContent = serializer.Serialize(content);

            var buffer = new List<byte>();
            // Each length is BitConverter's 4-byte int in machine byte order. For example, a
            // 10-byte header and a 3-byte body give 4+10+4+3 = 21 bytes.
            buffer.AddRange(BitConverter.GetBytes(headerContent.Length));
            buffer.AddRange(headerContent);
            buffer.AddRange(BitConverter.GetBytes(payloadContent.Length));
            buffer.AddRange(payloadContent);

            return new MqttApplicationMessage(
                topic,
                buffer.ToArray());
        }
    }
}
