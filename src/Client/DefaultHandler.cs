using System;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// Default handler for action requests.
	/// </summary>
	public class DefaultHandler<TMessage> : RequestHandler<TMessage>
	{
		/// <summary>
		/// Each constructor assigns exactly one of these two fields. Both stay null if that
		/// constructor was given a null callback.
		/// </summary>
		private Action<TMessage> callback;
		private Func<TMessage, Task> asyncCallback;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Xamarin.Messaging.Client.DefaultHandler`1"/> class.
		/// </summary>
		/// <param name="callback">Callback for handling messages.</param>
		public DefaultHandler(Action<TMessage> callback) => this.callback = callback;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Xamarin.Messaging.Client.DefaultHandler`1"/> class.
		/// </summary>
		/// <param name="callback">Callback for handling messages.</param>
		public DefaultHandler(Func<TMessage, Task> callback) => this.asyncCallback = callback;

		/// <summary>
		/// Executes the callback.
		/// </summary>
		/// <param name="message">Message.</param>
		protected override async Task ExecuteAsync(TMessage message)
		{
			// At most one branch runs, because only one callback field is ever set. With a null
			// callback neither runs and the message completes without effect.
			if (callback != null)
			{
				callback(message);
			}
			else if (asyncCallback != null)
			{
				await asyncCallback(message).ConfigureAwait(false);
			}
		}
	}

	/// <summary>
	/// Default handler for function requests.
	/// </summary>
	public class DefaultHandler<TMessage, TResult> : RequestHandler<TMessage, TResult>
	{
		private Func<TMessage, TResult> funcCallback;
		private Func<TMessage, Task<TResult>> funcAsyncCallback;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Xamarin.Messaging.Client.DefaultHandler`2"/> class.
		/// </summary>
		/// <param name="callback">Callback for handling messages and returning a result.</param>
		public DefaultHandler(Func<TMessage, TResult> callback) => this.funcCallback = callback;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Xamarin.Messaging.Client.DefaultHandler`2"/> class.
		/// </summary>
		/// <param name="callback">Asynchronous Callback for handling messages and returning a result.</param>
		public DefaultHandler(Func<TMessage, Task<TResult>> callback) => this.funcAsyncCallback = callback;

		/// <summary>
		/// Executes the callback.
		/// </summary>
		/// <returns>The execute.</returns>
		/// <param name="message">Message.</param>
		protected override async Task<TResult> ExecuteAsync(TMessage message)
		{
			// Only one of the two fields is assigned, by whichever constructor ran, so the order
			// of these checks does not change the outcome.
			if (funcCallback != null)
			{
				return funcCallback(message);
			}
			else if (funcAsyncCallback != null)
			{
				return await funcAsyncCallback(message).ConfigureAwait(false);
			}

			// This is reached only when the callback passed in was null. The result is then
			// default(TResult), for example null for reference types or 0 for int.
			return default(TResult);
		}
	}
}
