/*
 * Task helpers: a timeout wrapper that fails with TimeoutException, and a detached await whose
 * errors go to a shared tracer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Threading
{
	public static class ThreadingExtensions
	{
		static readonly ITracer tracer = Tracer.Get (typeof (ThreadingExtensions));

		public static async Task Timeout (this Task task, int timeoutMilliseconds)
		{
			// WhenAny does not throw on a faulted task. The task is also not cancelled on timeout
			// and keeps running. Task.Delay treats -1 as no limit.
			await Task.WhenAny (task, Task.Delay (timeoutMilliseconds)).ConfigureAwait(false);
			if (!task.IsCompleted)
				throw new TimeoutException ();
			// Awaiting again rethrows the task's own exception or cancellation.
			await task;
		}

		public static async Task<T> Timeout<T> (this Task<T> task, int timeoutMilliseconds)
		{
			await Task.WhenAny (task, Task.Delay (timeoutMilliseconds)).ConfigureAwait (false);
			if (!task.IsCompleted)
				throw new TimeoutException ();
			return await task;
		}

		public static async void FireAndForget(this Task task)
		{
			try
			{
				// The method is async void, so the catch is the only thing that keeps a task
				// failure from escaping to the caller's context.
				await task.ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				tracer.Error(ex);
			}
		}
	}
}
