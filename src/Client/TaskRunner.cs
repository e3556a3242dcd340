/*
 * Runs delegates serially on a private worker thread: each Get creates a new runner with its own
 * SingleThreadTaskScheduler, and Run queues work there.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
	public class TaskRunner : IDisposable
	{
		private TaskFactory taskFactory;

		private bool disposed;

		private TaskRunner() => taskFactory = new TaskFactory(CancellationToken.None,
				TaskCreationOptions.DenyChildAttach,
				TaskContinuationOptions.None,
				new SingleThreadTaskScheduler());


		public static TaskRunner Get() => new TaskRunner();

		public Task Run(Action action)
		{
			if (disposed)
				throw new ObjectDisposedException(nameof(TaskRunner));

			return taskFactory.StartNew(action);
		}
		public Task<T> Run<T>(Func<T> func)
		{
			if (disposed)
				throw new ObjectDisposedException(nameof(TaskRunner));

			return taskFactory.StartNew(func);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;

			if (disposing) {
				(taskFactory.Scheduler as IDisposable)?.Dispose();
				taskFactory = null;
				disposed = true;
			}
		}
	}
}
