/*
 * Pairs a topic name with the stream of messages of type T received on it, both set once in the
 * constructor.
 */
using System;

namespace Xamarin.Messaging.Client
{
	public class TopicReceiver<T> : ITopicReceiver<T>
		where T : class
	{
		public TopicReceiver(string topic, IObservable<T> stream)
		{
			Topic = topic;
			Stream = stream;
		}

		public string Topic { get; private set; }

		public IObservable<T> Stream { get; private set; }
	}
}
