using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;

namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// Handles messages.
	/// </summary>
	/// <typeparam name="TMessage">Message type.</typeparam>
	public abstract class RequestHandler<TMessage> : IRequestHandler<TMessage>
	{
		static readonly ITracer tracer = Tracer.Get<IRequestHandler>();

		/// <summary>
		/// Handled request event.
		/// </summary>
		public event EventHandler<TMessage> Handled = delegate { };

		/// <summary>
		/// Gets the type of the message.
		/// </summary>
		public Type MessageType => typeof(TMessage);

        /// <summary>
        /// Gets the type of the result.
        /// </summary>
        public Type ResultType => null;

        /// <summary>
        /// Asynchronously executes the handler.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <returns>A task which completes after the handler execution.</returns>
        /// <exception cref="System.ArgumentException">Invalid type of message.</exception>
        public virtual async Task HandleAsync(TMessage message)
		{
			// A null message is rejected here, before the type check. GetType would throw on a
			// null instance.
			Guard.NotNull(() => message, message);

			if (!typeof(TMessage).IsAssignableFrom(message.GetType()))
				throw new ArgumentException(string.Format(Resources.RequestHandler_WrongType, nameof(TMessage)));

			// This is awaited without ConfigureAwait(false), so OnHandled resumes on the captured
			// synchronization context if one exists. If ExecuteAsync throws, the exception
			// propagates and Handled never fires.
			await ExecuteAsync(message);

			OnHandled(message);
		}

		/// <summary>
		/// Executes the handler.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <returns>A task which completes after the handler execution</returns>
		protected abstract Task ExecuteAsync(TMessage message);

		/// <summary>
		/// Called when a message is handled.
		/// </summary>
		/// <param name="message">Message.</param>
		protected virtual void OnHandled(TMessage message) => Handled(this, message);
	}

	/// <summary>
	/// Base handler which executes and returns a result.
	/// </summary>
	/// <typeparam name="TMessage">Message type.</typeparam>
	/// <typeparam name="TResult">Result type.</typeparam>
	public abstract class RequestHandler<TMessage, TResult> : IRequestHandler<TMessage, TResult>
	{
		static readonly ITracer tracer = Tracer.Get<IRequestHandler>();

		/// <summary>
		/// Handled request event.
		/// </summary>
		public event EventHandler<Tuple<TMessage, TResult>> Handled = delegate { };

		/// <summary>
		/// Gets the type of the message.
		/// </summary>
		public Type MessageType => typeof(TMessage);

        /// <summary>
        /// Gets the type of the result.
        /// </summary>
        public Type ResultType => typeof(TResult);

        /// <summary>
        /// Asynchronously executes the handler.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <returns>A task which completes after the handler execution.</returns>
        /// <exception cref="System.ArgumentException">Invalid type of message.</exception>
        public async Task<TResult> HandleAsync(TMessage message)
		{
			// This must precede the type check below, since GetType cannot be called on null.
			Guard.NotNull(() => message, message);

			if (!typeof(TMessage).IsAssignableFrom(message.GetType()))
				throw new ArgumentException(string.Format(Resources.RequestHandler_WrongType, nameof(TMessage)));

			// Any exception from ExecuteAsync propagates to the caller. OnHandled is then skipped,
			// so listeners only ever see successfully executed requests.
			var result = await ExecuteAsync(message);

			// Listeners get the message and its result together as one tuple. This is raised
			// before the result reaches the caller, so a throwing listener prevents the return.
			OnHandled(new Tuple<TMessage, TResult>(message, result));

			return result;
		}

		/// <summary>
		/// Executes the handler.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <returns>A task with the execution result</returns>
		protected abstract Task<TResult> ExecuteAsync(TMessage message);

		/// <summary>
		/// Called when a message is handled.
		/// </summary>
		/// <param name="data">Data tuple with both Message and Result.</param>
		protected virtual void OnHandled(Tuple<TMessage, TResult> data) => Handled(this, data);
	}
}
