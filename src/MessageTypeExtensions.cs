using System;
using System.Reflection;
using Xamarin.Messaging.Properties;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Message type <see cref="TopicAttribute"/> extensions.
	/// </summary>
	public static class MessageTypeExtensions
	{
		/// <summary>
		/// Defines the topic.
		/// </summary>
		/// <returns><c>true</c>, if topic was defined, <c>false</c> otherwise.</returns>
		/// <param name="contractType">Contract type.</param>
		public static bool DefinesTopic(this Type contractType) =>
			contractType.GetCustomAttribute(typeof(TopicAttribute)) != null;
		
		/// <summary>
		/// Gets the topic for a given contract type.
		/// </summary>
		/// <returns>The topic.</returns>
		/// <param name="contractType">Contract type.</param>
		public static string GetSubscribeTopic(this Type contractType) => 
			GetTopic(contractType, x => x.SubscribeTopic);

		/// <summary>
		/// Gets an MQTT topic to used for publishing.
		/// </summary>
		/// <returns>The publish topic.</returns>
		/// <param name="contractType">Contract type.</param>
		public static string GetPublishTopic(this Type contractType) =>
			GetTopic(contractType, x => x.PublishTopic);

		/// <summary>
		/// Gets the subscribe priority.
		/// </summary>
		/// <returns>The subscribe priority.</returns>
		/// <param name="contractType">Contract type.</param>
		public static MessagePriority GetSubscribePriority(this Type contractType) => 
			GetPriority(contractType, x => x.SubscribePriority);

		/// <summary>
		/// Gets the publish priority.
		/// </summary>
		/// <returns>The publish priority.</returns>
		/// <param name="contractType">Contract type.</param>
		public static MessagePriority GetPublishPriority(this Type contractType) => 
			GetPriority(contractType, x => x.PublishPriority);

		/// <summary>
		/// Throws InvalidOperationException when the type has no TopicAttribute or when the
		/// selected topic is null or empty. It never returns an empty topic.
		/// </summary>
		static string GetTopic(this Type contractType, Func<TopicAttribute, string> topicSelector)
		{
			// The "as" cast yields null when the attribute is absent, which the next check turns
			// into an exception.
			var attribute = contractType.GetCustomAttribute(typeof(TopicAttribute)) as TopicAttribute;

			if (attribute == null)
			{
				var message = string.Format(Resources.MessageTypeExtensions_Topic_NotSpecified, contractType.FullName);
				throw new InvalidOperationException(message);
			}

			var topic = topicSelector(attribute);

			if (string.IsNullOrEmpty(topic))
			{
				var message = string.Format(Resources.MessageTypeExtensions_TopicName_NotSpecified, contractType.FullName);
				throw new InvalidOperationException(message);
			}

			return topic;
		}

		/// <summary>
		/// Only a missing attribute throws. The selected priority is returned as is, with no
		/// validation.
		/// </summary>
		static MessagePriority GetPriority(this Type contractType, Func<TopicAttribute, MessagePriority> prioritySelector)
		{
			var attribute = contractType.GetCustomAttribute(typeof(TopicAttribute)) as TopicAttribute;

			if (attribute == null)
			{
				var message = string.Format(Resources.MessageTypeExtensions_Topic_NotSpecified, contractType.FullName);
				throw new InvalidOperationException(message);
			}

			// Whatever value the attribute holds, including its default, passes through unchecked.
			return prioritySelector(attribute);
		}
	}
}
