using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Async lock.
	/// </summary>
	public class AsyncLock
	{
		readonly SemaphoreSlim semaphore;
		readonly Releaser releaser;

		/// <summary>
		/// Initializes a new instance of the <see cref="AsyncLock"/> class.
		/// </summary>
		public AsyncLock()
		{
			// One slot means one holder at a time. A holder that calls LockAsync again before
			// disposing will wait forever.
			semaphore = new SemaphoreSlim(1, 1);
			// One Releaser is shared by every acquisition. Dispose it exactly once per LockAsync,
			// or the count goes wrong.
			releaser = new Releaser(this);
		}

		/// <summary>
		/// Locks the asynchronous.
		/// </summary>
		/// <returns>The asynchronous.</returns>
		public async Task<IDisposable> LockAsync()
		{
			await semaphore.WaitAsync().ConfigureAwait(false);
			return releaser;
		}

		class Releaser : IDisposable
		{
			readonly AsyncLock lockObject;

			internal Releaser(AsyncLock lockObject)
			{
				this.lockObject = lockObject;
			}

			public void Dispose()
			{
				if (lockObject != null)
					lockObject.semaphore.Release();
			}
		}
	}
}
