using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace System
{
	/// <summary>
	/// <see cref="IObservable{T}"/> extensions.
	/// </summary>
	public static class IObservableExtensions
	{
		/// <summary>
		/// Subscribes the async.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="source">Source.</param>
		/// <param name="onNextAsync">On next async.</param>
		/// <param name="concurrent">If set to <c>true</c> concurrent.</param>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public static IDisposable SubscribeAsync<T>(
			this IObservable<T> source,
			Func<Task> onNextAsync,
			bool concurrent = false)
		{
			// The empty handler ends the subscription silently on the first error, so later items
			// are not processed.
			return source.SubscribeAsync(
				onNextAsync,
				ex => { },
				concurrent
			);
		}

		/// <summary>
		/// Subscribes the async.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="source">Source.</param>
		/// <param name="onNextAsync">On next async.</param>
		/// <param name="onError">On error.</param>
		/// <param name="concurrent">If set to <c>true</c> concurrent.</param>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public static IDisposable SubscribeAsync<T>(
			this IObservable<T> source,
			Func<Task> onNextAsync,
			Action<Exception> onError,
			bool concurrent = false)
		{
			// Completion is ignored. Only errors reach the caller.
			return source.SubscribeAsync(
				onNextAsync,
				onError,
				() => { },
				concurrent
			);
		}

		/// <summary>
		/// Subscribes the async.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="source">Source.</param>
		/// <param name="onNextAsync">On next async.</param>
		/// <param name="onCompleted">On completed.</param>
		/// <param name="concurrent">If set to <c>true</c> concurrent.</param>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public static IDisposable SubscribeAsync<T>(
			this IObservable<T> source,
			Func<Task> onNextAsync,
			Action onCompleted,
			bool concurrent = false)
		{
			return source.SubscribeAsync(
				onNextAsync,
				ex => { },
				onCompleted,
				concurrent
			);
		}

		/// <summary>
		/// Subscribes the async.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="source">Source.</param>
		/// <param name="onNextAsync">On next async.</param>
		/// <param name="onError">On error.</param>
		/// <param name="onCompleted">On completed.</param>
		/// <param name="concurrent">If set to <c>true</c> concurrent.</param>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public static IDisposable SubscribeAsync<T>(
			this IObservable<T> source,
			Func<Task> onNextAsync,
			Action<Exception> onError,
			Action onCompleted,
			bool concurrent = false)
		{
			// The item value is discarded. FromAsync defers the call, so onNextAsync starts only
			// when the inner observable is subscribed.
			var onNextAsyncUnit = source.Select(value => Observable.FromAsync(() => onNextAsync()));

			// Concat subscribes to each inner call only after the previous one completes, so
			// handlers run one at a time and in order. Merge starts each as its item arrives, so
			// handlers can overlap and finish out of order.
			var observable = concurrent ?
				onNextAsyncUnit.Merge() :
				onNextAsyncUnit.Concat();

			// The Unit results are dropped. A handler exception goes to onError and ends the whole
			// subscription. Disposing stops new calls but gives a running task no cancellation
			// signal.
			return observable.Subscribe(
				_ => { },
				onError,
				onCompleted
			);
		}

		/// <summary>
		/// Subscribes the async.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="source">Source.</param>
		/// <param name="onNextAsync">On next async.</param>
		/// <param name="concurrent">If set to <c>true</c> concurrent.</param>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public static IDisposable SubscribeAsync<T>(
			this IObservable<T> source,
			Func<T, Task> onNextAsync,
			bool concurrent = false)
		{
			// Errors are swallowed by the empty handler, and they end processing of later items.
			return source.SubscribeAsync(
				onNextAsync,
				ex => { },
				concurrent
			);
		}

		/// <summary>
		/// Subscribes the async.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="source">Source.</param>
		/// <param name="onNextAsync">On next async.</param>
		/// <param name="onError">On error.</param>
		/// <param name="concurrent">If set to <c>true</c> concurrent.</param>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public static IDisposable SubscribeAsync<T>(
			this IObservable<T> source,
			Func<T, Task> onNextAsync,
			Action<Exception> onError,
			bool concurrent = false)
		{
			return source.SubscribeAsync(
				onNextAsync,
				onError,
				() => { },
				concurrent
			);
		}

		/// <summary>
		/// Subscribes the async.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="source">Source.</param>
		/// <param name="onNextAsync">On next async.</param>
		/// <param name="onCompleted">On completed.</param>
		/// <param name="concurrent">If set to <c>true</c> concurrent.</param>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public static IDisposable SubscribeAsync<T>(
			this IObservable<T> source,
			Func<T, Task> onNextAsync,
			Action onCompleted,
			bool concurrent = false)
		{
			return source.SubscribeAsync(
				onNextAsync,
				ex => { },
				onCompleted,
				concurrent
			);
		}

		/// <summary>
		/// Subscribes the async.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="source">Source.</param>
		/// <param name="onNextAsync">On next async.</param>
		/// <param name="onError">On error.</param>
		/// <param name="onCompleted">On completed.</param>
		/// <param name="concurrent">If set to <c>true</c> concurrent.</param>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public static IDisposable SubscribeAsync<T>(
			this IObservable<T> source,
			Func<T, Task> onNextAsync,
			Action<Exception> onError,
			Action onCompleted,
			bool concurrent = false)
		{
			// The lambda captures each item's value, so every call receives its own item even when
			// calls overlap under Merge.
			var onNextAsyncUnit = source.Select(value => Observable.FromAsync(() => onNextAsync(value)));

			var observable = concurrent ?
				onNextAsyncUnit.Merge() :
				onNextAsyncUnit.Concat();

			// A failing handler terminates the stream through onError. Items after it are never
			// handled.
			return observable.Subscribe(
				_ => { },
				onError,
				onCompleted
			);
		}
	}
}
