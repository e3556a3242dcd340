using System;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{

	/// <summary>
	/// Receivers come in three families. Message receivers stream plain T. Request receivers wrap
	/// each item in IRequest&lt;T&gt; so it can be passed to IMessagingClient.ReplyAsync. Response
	/// receivers are keyed by the sender's clientId and a correlationId, so each matches one posted
	/// request. GetResponseReceiver has no Async suffix but still returns a Task that must be
	/// awaited. Overloads without topic or priority leave those to the implementation.
	/// GetLastWillReceiverAsync streams strings. GetExceptionReceiverAsync has one form with a
	/// sender clientId and one without. The interface is IDisposable, so whoever creates a receiver
	/// must dispose it.
	/// </summary>
	public interface IMessagingReceiver : IDisposable
	{
		/// <summary>
		/// Gets the message receiver asynchronously.
		/// </summary>
		/// <returns>a  messages receiver.</returns>
		/// <param name="topic"></param>
		/// <param name="priority"></param>
		/// <typeparam name="T">The message type.</typeparam>
		Task<ITopicReceiver<T>> GetMessageReceiverAsync<T> (string topic, MessagePriority priority) where T : class;

		/// <summary>
		/// Gets the message receiver asynchronously.
		/// </summary>
		/// <returns>a  messages receiver.</returns>
		/// <param name="topic"></param>
		/// <typeparam name="T">The message type.</typeparam>
		Task<ITopicReceiver<T>> GetMessageReceiverAsync<T> (string topic) where T : class;

		/// <summary>
		/// Gets the message receiver asynchronously.
		/// </summary>
		/// <returns>a  messages receiver.</returns>
		/// <typeparam name="T">The message type.</typeparam>
		Task<ITopicReceiver<T>> GetMessageReceiverAsync<T> () where T : class;

		/// <summary>
		/// Gets the request receiver asynchronously.
		/// </summary>
		/// <returns>The request receiver.</returns>
		/// <param name="topic"></param>
		/// <param name="priority"></param>
		/// <typeparam name="T">The message type.</typeparam>
		Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T> (string topic, MessagePriority priority) where T : class;

		/// <summary>
		/// Gets the request receiver asynchronously.
		/// </summary>
		/// <returns>The request receiver.</returns>
		/// <param name="topic"></param>
		/// <typeparam name="T">The message type.</typeparam>
		Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T> (string topic) where T : class;

		/// <summary>
		/// Gets the request receiver asynchronously.
		/// </summary>
		/// <returns>The request receiver.</returns>
		/// <typeparam name="T">The message type.</typeparam>
		Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T> () where T : class;

		/// <summary>
		/// Gets the response receiver asynchronously.
		/// </summary>
		/// <returns>The response receiver.</returns>
		/// <param name="topic"></param>
		/// <param name="clientId"></param>
		/// <param name="correlationId"></param>
		/// <param name="priority"></param>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		Task<ITopicReceiver<T>> GetResponseReceiver<T> (string topic, string clientId, Guid correlationId, MessagePriority priority) where T : class;

		/// <summary>
		/// Gets the response receiver asynchronously.
		/// </summary>
		/// <returns>The response receiver.</returns>
		/// <param name="topic"></param>
		/// <param name="clientId"></param>
		/// <param name="correlationId"></param>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		Task<ITopicReceiver<T>> GetResponseReceiver<T> (string topic, string clientId, Guid correlationId) where T : class;

		/// <summary>
		/// Gets last will receiver
		/// </summary>
		/// <returns>The last will receiver.</returns>
		Task<ITopicReceiver<string>> GetLastWillReceiverAsync ();

		/// <summary>
		/// Gets the exception receiver for the specified identifier.
		/// </summary>
		/// <returns>The exception receiver.</returns>
		/// <param name="clientId">Sender client identifier</param>
		Task<ITopicReceiver<Exception>> GetExceptionReceiverAsync (string clientId);

		/// <summary>
		/// Gets the exception receiver for the default receiver identifier.
		/// </summary>
		/// <returns>The exception receiver.</returns>
		Task<ITopicReceiver<Exception>> GetExceptionReceiverAsync ();
	}
}
