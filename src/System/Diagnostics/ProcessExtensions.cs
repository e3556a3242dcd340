/*
 * Starts a process, or watches one already running, and turns its output and exit into an
 * observable sequence of strings. RunAsync prepares the start info, makes cancellation kill the
 * process, and builds a replayed observable that is connected before the process starts. That
 * observable merges stdout lines, stderr lines tagged "#stderr:" and an exit marker built from
 * ExitCode. The observer overload of ObserveProcess turns those markers into OnNext, OnError or
 * OnCompleted. When the inner subscription ends, its composite releases the event handlers, the
 * cancellation registration and, if dispose is true, the process.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Threading;
using Xamarin.Messaging.Properties;

namespace System.Diagnostics
{
	/// <summary>
	/// <see cref="Process"/> convenience extensions.
	/// </summary>
	public static class Extensions
	{
		/// <summary>
		/// Determines if the process is running/
		/// </summary>
		/// <returns><c>true</c>, if running was ised, <c>false</c> otherwise.</returns>
		/// <param name="process">Process.</param>
		public static bool IsRunning(this Process process)
		{
			try
			{
				// Reading Id throws for a process that was never started, and GetProcessById
				// throws for one that has exited, so both count as not running.
				Process.GetProcessById(process.Id);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Determines if the process is Visual Studio.
		/// </summary>
		public static bool IsVisualStudio(this Process process) =>
			string.Equals(process.ProcessName, "devenv", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Runs the process asynchronously.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="process">Process.</param>
		/// <param name="startInfo">Start info.</param>
		/// <param name="failureCondition">Failure condition.</param>
		/// <param name="dispose">If set to <c>true</c> dispose.</param>
		public static IObservable<string> RunAsync(this Process process, ProcessStartInfo startInfo, Func<string,bool> failureCondition = null, bool dispose = true)
		{
			return process.RunAsync(startInfo, CancellationToken.None, failureCondition, dispose);
		}

		/// <summary>
		/// Runs the process asynchronous.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="process">Process.</param>
		/// <param name="startInfo">Start info.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <param name="failureCondition">Failure condition.</param>
		/// <param name="dispose">If set to <c>true</c> dispose.</param>
		public static IObservable<string> RunAsync(this Process process, ProcessStartInfo startInfo, CancellationToken cancellationToken, Func<string, bool> failureCondition = null, bool dispose = true)
		{
			// A new Process reports not running, so this only rejects one that was started and is
			// still alive.
			if (process.IsRunning())
				throw new Exception(Xamarin.Messaging.Properties.Resources.ProcessExtensions_AlreadyRunning);

			// Redirection cannot be combined with shell execute, so both flags are cleared and the
			// stdout and stderr sources become silent subjects.
			if (startInfo.UseShellExecute)
			{
				startInfo.RedirectStandardOutput = false;
				startInfo.RedirectStandardError = false;
			}

			process.StartInfo = startInfo;
			// Without this, Exited is not raised and no exit marker ever arrives.
			process.EnableRaisingEvents = true;

			// Kill throws InvalidOperationException when there is no process or it has already
			// exited; that case is ignored.
			var cancellation = cancellationToken.Register(() =>
			{
				try
				{
					process.Kill();
				}
				catch (InvalidOperationException)
				{
				}
			});
			// If the token was already cancelled, Register ran the callback at once and the
			// swallowed Kill did nothing, so this throw stops the start.
			cancellationToken.ThrowIfCancellationRequested();

			// Listens from before the start, and keeps what comes for those who subscribe later.
			var observable = GetProcessObservable(process, cancellation, failureCondition, dispose).Replay();
			// Connecting before Start means data and Exited events raised right after start are
			// captured and replayed to later subscribers.
			observable.Connect();
			process.Start();

			// The asynchronous reads may only begin after Start.
			if (startInfo.RedirectStandardOutput)
				process.BeginOutputReadLine();

			if (startInfo.RedirectStandardError)
				process.BeginErrorReadLine();

			cancellationToken.ThrowIfCancellationRequested();

			return observable;
		}

		/// <summary>
		/// For an existing process provides an observable sequence that listens to the 
		/// process's lifecycle events.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="process">Process.</param>
		/// <param name="dispose">If set to <c>true</c> dispose.</param>
		public static IObservable<string> ObserveAsync(this Process process, bool dispose = true)
		{
			// With no failure condition, every stderr line becomes an error.
			return GetProcessObservable(process, null, dispose);
		}

		static IObservable<string> GetProcessObservable(Process process, Func<string, bool> failureCondition = null, bool dispose = true)
		{
			return GetProcessObservable(process, new CancellationTokenRegistration(), failureCondition, dispose);
		}

		static IObservable<string> GetProcessObservable(
			Process process,
			CancellationTokenRegistration cancellationRegistration,
			Func<string, bool> failureCondition = null,
			bool dispose = true
		)
		{
			return Observable.Create<string>(observer =>
			{
				var disposables = new List<IDisposable>();

				var processDisposable = ObserveProcess(process, observer, failureCondition);

				disposables.Add(processDisposable);
							
				// The overload without cancellation passes a default registration, which is
				// skipped here.
				if (cancellationRegistration != default(CancellationTokenRegistration))
					disposables.Add(cancellationRegistration);

				if (dispose)
					disposables.Add(process);

				return new CompositeDisposable(disposables);
			});
		}

		static IDisposable ObserveProcess(Process process, IObserver<string> observer, Func<string,bool> failureCondition = null)
		{			
			return ObserveStdout(process)
				.Merge(ObserveStderr(process))
				.Merge(ObserveProcess(process))
				.Subscribe(message =>
				{
					// A null Data value marks the end of a redirected stream, and blank lines are
					// dropped as well.
					if (String.IsNullOrWhiteSpace(message))
						return;

					if (message.StartsWith("#stderr:"))
					{
						// Removes the tag, so "#stderr:disk full" yields "disk full".
						var stderrMessage = message.Substring(message.IndexOf(":") + 1);

						// A null condition makes every stderr line fatal; otherwise lines the
						// condition rejects pass through as ordinary output.
						if(failureCondition == null || failureCondition(stderrMessage))
						{
							observer.OnError(new Exception(stderrMessage));
							return;
						}

						observer.OnNext(stderrMessage);
						return;
					}

					if (message.StartsWith("#process exited"))
					{
						// Bypasses the blank filter, so a run that ends by exit yields at least
						// one value before its terminal notification.
						observer.OnNext(string.Empty);

						// Only an exit code of 0 produces the "-success#" marker.
						if (message.EndsWith("-success#"))
						{
							observer.OnCompleted();
							return;
						}

						observer.OnError(new Exception("An unexpected error occurred and the process has been terminated"));
						return;
					}

					observer.OnNext(message);
				},
				ex => observer.OnError(ex));
		}

		static IObservable<string> ObserveStdout(Process process)
		{
			// A subject that is never fed emits nothing, so the merge gets no stdout lines.
			if (process.StartInfo.UseShellExecute || !process.StartInfo.RedirectStandardOutput)
				return new Reactive.Subjects.Subject<string>();

			return Observable.FromEventPattern<DataReceivedEventHandler, DataReceivedEventArgs>(
				h => process.OutputDataReceived += h,
				h => process.OutputDataReceived -= h)
			.Select(x => x.EventArgs.Data);
		}

		static IObservable<string> ObserveStderr(Process process)
		{
			if (process.StartInfo.UseShellExecute || !process.StartInfo.RedirectStandardError)
				return new Reactive.Subjects.Subject<string>();

			return Observable.FromEventPattern<DataReceivedEventHandler, DataReceivedEventArgs>(
				h => process.ErrorDataReceived += h,
				h => process.ErrorDataReceived -= h)
			.Select(x => x.EventArgs.Data)
			.Where(stderr => !string.IsNullOrWhiteSpace(stderr))
			.Select(stderr => $"#stderr:{stderr}");
		}

		static IObservable<string> ObserveProcess(Process process)
		{
			// ExitCode is read when Exited fires, when it is already available.
			return Observable.FromEventPattern<EventHandler, EventArgs>(
				h => process.Exited += h,
				h => process.Exited -= h)
				.Select (x => process.ExitCode == 0 ? "#process exited-success#" : "#process exited-error#");
		}
	}
}
