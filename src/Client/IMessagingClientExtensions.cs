namespace Xamarin.Messaging.Client
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>
	/// Extensions to the IMessagingClient allows for convenient overloads to communicate with remote devices.
	/// </summary>
	public static class IMessagingClientExtensions
	{
		/// <summary>
		/// Sends a message to a specific topic.
		/// </summary>
		/// <param name="client">Messaging client.</param>
		/// <param name="topic">Message topic.</param>
		/// <param name="priority">Message priority.</param>
		/// <param name="retain">If true the message will be retained on the broker for new subscribers.</param>
		/// <param name="correlationId">Optional correlation id.</param>
		/// <typeparam name="T">The message type.</typeparam>
		public static Task SendAsync<T>(this IMessagingClient client, string topic, MessagePriority priority, bool retain = false, Guid correlationId = default(Guid)) where T : class, new()
		{
			// The message sent is a fresh T from its parameterless constructor, so it carries only
			// whatever values that constructor sets.
			return client.SendAsync<T>(new T(), topic, priority, retain, correlationId);
		}

		/// <summary>
		/// Sends a message to a specific topic to normal priority.
		/// </summary>
		/// <param name="client">Messaging client.</param>
		/// <param name="topic">Message topic.</param>
		/// <param name="retain">If true the message will be retained on the broker for new subscribers.</param>
		/// <param name="correlationId">Optional correlation id.</param>
		/// <typeparam name="T">The message type.</typeparam>
		public static Task SendAsync<T>(this IMessagingClient client, string topic, bool retain = false, Guid correlationId = default(Guid)) where T : class, new()
		{
			// Same as above, without a priority argument.
			return client.SendAsync<T>(new T(), topic, retain, correlationId);
		}

		/// <summary>
		/// Sends a message to specific type topic.
		/// </summary>
		/// <param name="client">Messaging client.</param>
		/// <param name="retain">If true the message will be retained on the broker for new subscribers.</param>
		/// <param name="correlationId">Optional correlation id.</param>
		/// <typeparam name="T">The message type.</typeparam>
		public static Task SendAsync<T>(this IMessagingClient client,  bool retain = false, Guid correlationId = default(Guid)) where T : class, new()
		{
			return client.SendAsync<T>(new T(), retain, correlationId);
		}

		/// <summary>
		/// Send a post message asynchronously.
		/// </summary>
		/// <returns>The async task.</returns>
		/// <param name="client">Client.</param>
		/// <param name="topic">Topic.</param>
		/// <param name="priority">Priority.</param>
		/// <param name="retain">If set to <c>true</c> retain.</param>
		/// <param name="timeoutSecs">Timeout secs.</param>
		public static Task<TResult> PostAsync<TMessage, TResult>(this IMessagingClient client, string topic, MessagePriority priority, bool retain = false, int timeoutSecs = 0) where TMessage : class, new() where TResult : class
		{
			// timeoutSecs defaults to 0 and is passed through unchanged to the client's PostAsync.
			return client.PostAsync<TMessage, TResult>(new TMessage(), topic, priority, retain, timeoutSecs);
		}

		/// <summary>
		/// Send a post message asynchronously.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="client">Client.</param>
		/// <param name="topic">Topic.</param>
		/// <param name="priority">Priority.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <param name="retain">If set to <c>true</c> retain.</param>
		/// <param name="timeoutSecs">Timeout secs.</param>
		public static Task<TResult> PostAsync<TMessage, TResult>(this IMessagingClient client, string topic, MessagePriority priority, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class, new() where TResult : class
		{
			// The cancellation token is passed through to the client unchanged.
			return client.PostAsync<TMessage, TResult>(new TMessage(), topic, priority, cancellationToken, retain, timeoutSecs);
		}

		/// <summary>
		/// Send a post message asynchronously.
		/// </summary>
		/// <returns>The async task.</returns>
		/// <param name="client">Client.</param>
		/// <param name="topic">Topic.</param>
		/// <param name="retain">If set to <c>true</c> retain.</param>
		/// <param name="timeoutSecs">Timeout secs.</param>
		public static Task<TResult> PostAsync<TMessage, TResult>(this IMessagingClient client, string topic, bool retain = false, int timeoutSecs = 0) where TMessage : class, new() where TResult : class
		{
			return client.PostAsync<TMessage, TResult>(new TMessage(), topic, retain, timeoutSecs);
		}

		/// <summary>
		/// Send a post message asynchronously.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="client">Client.</param>
		/// <param name="topic">Topic.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <param name="retain">If set to <c>true</c> retain.</param>
		/// <param name="timeoutSecs">Timeout in seconds.</param>
		public static Task<TResult> PostAsync<TMessage, TResult>(this IMessagingClient client, string topic, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class, new() where TResult : class
		{
			return client.PostAsync<TMessage, TResult>(new TMessage(), topic, cancellationToken, retain, timeoutSecs);
		}

		/// <summary>
		/// Send a post message asynchronously.
		/// </summary>
		/// <returns>The async task.</returns>
		/// <param name="client">Client.</param>
		/// <param name="retain">If set to <c>true</c> retain.</param>
		/// <param name="timeoutSecs">Timeout in seconds.</param>
		public static Task<TResult> PostAsync<TMessage, TResult>(this IMessagingClient client, bool retain = false, int timeoutSecs = 0) where TMessage : class, new() where TResult : class
		{
			// No topic is given here, so the choice of topic is left to the client's overload.
			return client.PostAsync<TMessage, TResult>(new TMessage(), retain, timeoutSecs);
		}

		/// <summary>
		/// Send a post message asynchronously.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="client">Client.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <param name="retain">If set to <c>true</c> retain.</param>
		/// <param name="timeoutSecs">Timeout in seconds.</param>
		public static Task<TResult> PostAsync<TMessage, TResult>(this IMessagingClient client, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class, new() where TResult : class
		{
			return client.PostAsync<TMessage, TResult>(new TMessage(), cancellationToken, retain, timeoutSecs);
		}

		/// <summary>
		/// Send a post message asynchronously.
		/// </summary>
		/// <returns>The async task.</returns>
		/// <param name="client">Client.</param>
		/// <param name="topic">Topic.</param>
		/// <param name="priority">Priority.</param>
		/// <param name="retain">If set to <c>true</c> retain.</param>
		/// <param name="timeoutSecs">Timeout secs.</param>
		public static Task PostAsync<TMessage>(this IMessagingClient client, string topic, MessagePriority priority, bool retain = false, int timeoutSecs = 0) where TMessage : class, new()
		{
			// This overload expects no typed result. The returned Task only reports completion or
			// failure.
			return client.PostAsync<TMessage>(new TMessage(), topic, priority, retain, timeoutSecs);
		}

		/// <summary>
		/// Send a post message asynchronously.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="client">Client.</param>
		/// <param name="topic">Topic.</param>
		/// <param name="priority">Priority.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <param name="retain">If set to <c>true</c> retain.</param>
		/// <param name="timeoutSecs">Timeout secs.</param>
		public static Task PostAsync<TMessage>(this IMessagingClient client, string topic, MessagePriority priority, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class, new()
		{
			return client.PostAsync<TMessage>(new TMessage(), topic, priority, cancellationToken, retain, timeoutSecs);
		}

		/// <summary>
		/// Send a post message asynchronously.
		/// </summary>
		/// <returns>The async task.</returns>
		/// <param name="client">Client.</param>
		/// <param name="topic">Topic.</param>
		/// <param name="retain">If set to <c>true</c> retain.</param>
		/// <param name="timeoutSecs">Timeout secs.</param>
		public static Task PostAsync<TMessage>(this IMessagingClient client, string topic, bool retain = false, int timeoutSecs = 0) where TMessage : class, new()
		{
			return client.PostAsync<TMessage>(new TMessage(), topic, retain, timeoutSecs);
		}

		/// <summary>
		/// Send a post message asynchronously.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="client">Client.</param>
		/// <param name="topic">Topic.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <param name="retain">If set to <c>true</c> retain.</param>
		/// <param name="timeoutSecs">Timeout secs.</param>
		public static Task PostAsync<TMessage>(this IMessagingClient client, string topic, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class, new()
		{
			return client.PostAsync<TMessage>(new TMessage(), topic, cancellationToken, retain, timeoutSecs);
		}

		/// <summary>
		/// Send a post message asynchronously.
		/// </summary>
		/// <returns>The async task.</returns>
		/// <param name="client">Client.</param>
		/// <param name="retain">Retained message flag.</param>
		/// <param name="timeoutSecs">Timeout secs.</param>
		public static Task PostAsync<TMessage>(this IMessagingClient client, bool retain = false, int timeoutSecs = 0) where TMessage : class, new()
		{
			return client.PostAsync<TMessage>(new TMessage(), retain, timeoutSecs);
		}

		/// <summary>
		/// Send a post message asynchronously.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="client">Client.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <param name="retain">Retained message flag.</param>
		/// <param name="timeoutSecs">Timeout in seconds.</param>
		public static Task PostAsync<TMessage>(this IMessagingClient client, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class, new()
		{
			return client.PostAsync<TMessage>(new TMessage(), cancellationToken, retain, timeoutSecs);
		}
	}
}
