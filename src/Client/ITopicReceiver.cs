using System;

namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// Messages arrive only through the IObservable Stream. A consumer has to subscribe, and
	/// dispose that subscription to stop receiving.
	/// </summary>
	public interface ITopicReceiver<T> where T : class
	{
		/// <summary>
		///  Gets the receive topic
		/// </summary>
		string Topic { get; }
		/// <summary>
		///  Gets the messages stream.
		/// </summary>
		IObservable<T> Stream { get; }
	}
}
