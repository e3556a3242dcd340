/*
 * Tags a message class with a subscribe topic and a publish topic, plus a priority for each
 * direction.
 */
using System;

namespace Xamarin.Messaging
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class TopicAttribute : Attribute
    {
        /// <summary>
        /// The single-topic form uses the same string for both directions.
        /// </summary>
        public TopicAttribute (string topic) : this (topic, topic) {
        }

        public TopicAttribute (string subscribeTopic, string publishTopic)
        {
            SubscribeTopic = subscribeTopic;
            PublishTopic = publishTopic;
        }

        public string SubscribeTopic { get; private set; }
        public string PublishTopic { get; private set; }

        /// <summary>
        /// Unless set, both priorities keep the default value of MessagePriority.
        /// </summary>
        public MessagePriority SubscribePriority { get; set; }
        public MessagePriority PublishPriority { get; set; }
    }
}
