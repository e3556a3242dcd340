/*
 * Assembles an MqttApplicationMessage from a topic, sender id, correlation id and content, then
 * returns it through GetMessage.
 */
using System;
using System.Net.Mqtt;

namespace Xamarin.Messaging.Client
{
	public interface IApplicationMessageBuilder
	{
		void BuildTopic (string topic);

		void BuildSenderId (string senderId);

		void BuildCorrelationId (Guid correlationId);

		void BuildContent (object content);

		MqttApplicationMessage GetMessage ();
	}
}
