/*
 * Reports loss of the SSH connection through one Disconnected event, whether the library signals
 * the disconnect or a background poll notices it. Every five seconds a timer reads IsConnected and
 * records in latestState whether a connection has been seen. A drop after that raises the event
 * with Unexpected, while the library's own callback raises it with Disconnection. Disposal ends
 * the poll before the base client is torn down.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;

using Renci.SshNet;

namespace Xamarin.Messaging.Ssh
{
	public class MessagingSshClient : SshClient
	{
		static readonly ITracer tracer = Tracer.Get<MessagingSshClient>();
		static readonly int connectionCheckIntervalMillisecs = 5000;

		/// <summary>
		/// Written by the poll thread and by disconnect handlers, so it is volatile; it stays false
		/// until a check succeeds, which keeps a client that never connected from reporting a drop.
		/// </summary>
		volatile bool latestState;
		IDisposable disconnectSubscription;

		public MessagingSshClient (ConnectionInfo connectionInfo, int keepAliveIntervalMillisecs = 0)
			: base (connectionInfo)
		{
			if (keepAliveIntervalMillisecs > 0) {
				KeepAliveInterval = TimeSpan.FromMilliseconds (keepAliveIntervalMillisecs);
			}

			ObserveDisconnection ();
		}

		public event EventHandler<SshDisconnectReason> Disconnected;

		protected override void OnDisconnected ()
		{
			base.OnDisconnected ();

			// Resetting here stops the next poll from reporting this same disconnection again as
			// unexpected.
			latestState = false;
			Disconnected?.Invoke (this, SshDisconnectReason.Disconnection);
		}

		protected override void Dispose (bool disposing)
		{
			try {
				// Stop watching first, so neither a failed nor a finished disposal looks like a lost connection
				disconnectSubscription.Dispose ();
				base.Dispose (disposing);
			} catch (Exception e) {
				tracer.Warn (e);
			}
		}

		void ObserveDisconnection ()
		{
			disconnectSubscription = Observable.Interval (TimeSpan.FromMilliseconds (connectionCheckIntervalMillisecs), new NewThreadScheduler (start => new Thread (start) { IsBackground = true }))
				.Subscribe (_ => {
					try {
						if (IsConnected) {
							latestState = true;
						} else if (latestState) {
							NotifyUnexpectedDisconnection ();
						}
					} catch {
						// Checking IsConnected can throw but we still
						// want to fire the event
						NotifyUnexpectedDisconnection ();
					}
				});
		}

		void NotifyUnexpectedDisconnection ()
		{
			latestState = false;
			Disconnected?.Invoke (this, SshDisconnectReason.Unexpected);
		}
	}
}
