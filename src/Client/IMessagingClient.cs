/*
 * Defines the messaging client contract for one-way sends, request/response posts, replies and
 * exception forwarding. SendAsync publishes a single message. PostAsync sends a request and awaits
 * either a typed result or plain completion. ReplyAsync answers a received IRequest by running a
 * supplied asynchronous function. Undelivered messages surface through the MessageUndelivered
 * event, and disposal comes from IDisposable.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace Xamarin.Messaging.Client
{
	public interface IMessagingClient : IDisposable
	{
		/// <summary>
		/// Event raised when the specified message could not be delivered to the receiver
		/// </summary>
		event EventHandler<MessageUndelivered> MessageUndelivered;

		/// <summary>
		/// Gets the client Id
		/// </summary>
		string Id { get; }
		/// <summary>
		/// Gets a value indicating whether this client is connected.
		/// </summary>
		bool IsConnected { get; }
		/// <summary>
		/// Gets the receiver for this client
		/// </summary>
		/// <value>The receiver.</value>
		IMessagingReceiver Receiver { get; }

		/// <summary>
		/// Every SendAsync overload requires a reference-type message; overloads that omit the
		/// topic or priority leave those to the implementation, and retain defaults to false.
		/// </summary>
		Task SendAsync<T> (T message, string topic, MessagePriority priority, bool retain = false, Guid correlationId = new Guid()) where T : class;

		Task SendAsync<T> (T message, string topic, bool retain = false, Guid correlationId = new Guid ()) where T : class;

		Task SendAsync<T> (T message, bool retain = false, Guid correlationId = new Guid ()) where T : class;

		/// <summary>
		/// PostAsync overloads with two type parameters return the reply as TResult; each may omit
		/// the topic, priority or cancellation token, and retain defaults to false and timeoutSecs
		/// to 0.
		/// </summary>
		Task<TResult> PostAsync<TMessage, TResult> (TMessage request, string topic, MessagePriority priority, bool retain = false, int timeoutSecs = 0) where TMessage : class where TResult : class;

		Task<TResult> PostAsync<TMessage, TResult> (TMessage request, string topic, MessagePriority priority, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class where TResult : class;

		Task<TResult> PostAsync<TMessage, TResult> (TMessage request, string topic, bool retain = false, int timeoutSecs = 0) where TMessage : class where TResult : class;

		Task<TResult> PostAsync<TMessage, TResult> (TMessage request, string topic, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class where TResult : class;

		Task<TResult> PostAsync<TMessage, TResult> (TMessage request, bool retain = false, int timeoutSecs = 0) where TMessage : class where TResult : class;

		Task<TResult> PostAsync<TMessage, TResult> (TMessage request, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class where TResult : class;

		/// <summary>
		/// These single-type-parameter PostAsync overloads mirror the ones above, but the returned
		/// Task carries no result, only completion.
		/// </summary>
		Task PostAsync<TMessage> (TMessage request, string topic, MessagePriority priority, bool retain = false, int timeoutSecs = 0) where TMessage : class;

		Task PostAsync<TMessage> (TMessage request, string topic, MessagePriority priority, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class;

		Task PostAsync<TMessage> (TMessage request, string topic, bool retain = false, int timeoutSecs = 0) where TMessage : class;

		Task PostAsync<TMessage> (TMessage request, string topic, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class;

		Task PostAsync<TMessage> (TMessage request, bool retain = false, int timeoutSecs = 0) where TMessage : class;

		Task PostAsync<TMessage> (TMessage request, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class;

		/// <summary>
		/// ReplyAsync takes the received request and a function rather than a ready result, so the
		/// reply work runs only when the implementation invokes that function.
		/// </summary>
		Task ReplyAsync<TMessage, TResult> (IRequest<TMessage> request, MessagePriority priority, Func<Task<TResult>> replyFunctionAsync) where TMessage : class where TResult : class;

		Task ReplyAsync<TMessage, TResult> (IRequest<TMessage> request, Func<Task<TResult>> replyFunctionAsync) where TMessage : class where TResult : class;

		/// <summary>
		/// These ReplyAsync overloads take a function returning a plain Task, for requests whose
		/// handling produces no result.
		/// </summary>
		Task ReplyAsync<TMessage> (IRequest<TMessage> request, MessagePriority priority, Func<Task> replyActionAsync) where TMessage : class;

		Task ReplyAsync<TMessage> (IRequest<TMessage> request, Func<Task> replyActionAsync) where TMessage : class;

		/// <summary>
		/// ThrowAsync accepts any Exception subtype and completes through the returned Task instead
		/// of throwing synchronously.
		/// </summary>
		Task ThrowAsync<T> (T exception) where T : Exception;
	}
}
