/*
 * Collects a single connection attempt into one analytics event and publishes it. Begin restarts
 * the stopwatch and creates the event with the four mode flags. Aggregate, StepFailed, Failed and
 * Succeeded add properties to that event while it exists. End pushes it to the event stream and
 * clears it. Each property key is prefixed with the namespace derived from the connection id.
 * Because the event keeps only the first value for a key, a later Failed or Succeeded call cannot
 * replace an outcome already recorded.
 */
namespace Xamarin.Messaging.Analytics
{
	using System;
	using System.Diagnostics;
	using System.Linq;
	using Merq;

	class Connection : IMessagingAnalyticsAggregator
	{
		readonly string connectionId;
		readonly Stopwatch timer;

		/// <summary>
		/// Null before Begin and after End; the null-conditional calls turn the other methods into
		/// no-ops while it is null.
		/// </summary>
		MessagingAnalyticsEvent? analyticsEvent;

		internal Connection (string baseId)
		{
			connectionId = baseId + "connection";
			timer = new Stopwatch ();
		}

		internal void Begin (bool silent, bool manual, bool knownServer, bool localServer)
		{
			// Restart resets the elapsed time, so the one shared instance measures only the
			// current attempt.
			timer.Restart ();

			analyticsEvent = new MessagingAnalyticsEvent (connectionId);
			analyticsEvent.AddData (MessagingAnalytics.GetNamespace (connectionId) + "." + "Silent", silent);
			analyticsEvent.AddData (MessagingAnalytics.GetNamespace (connectionId) + "." + "Manual", manual);
			analyticsEvent.AddData (MessagingAnalytics.GetNamespace (connectionId) + "." + "KnownServer", knownServer);
			analyticsEvent.AddData (MessagingAnalytics.GetNamespace (connectionId) + "." + "LocalServer", localServer);
		}

		public void Aggregate (string property, object data)
		{
			analyticsEvent?.AddData (MessagingAnalytics.GetNamespace (connectionId) + "." + property, data);
		}

		internal void StepFailed (string step, string? reason = null, Exception? ex = null)
		{
			analyticsEvent?.AddData (MessagingAnalytics.GetNamespace (connectionId) + "." + "Step", step);

			if (!string.IsNullOrEmpty (reason))
				analyticsEvent?.AddData (MessagingAnalytics.GetNamespace (connectionId) + "." + "Reason", reason!);

			// With step "Auth" and a null reason, the message becomes "Auth failed due to ".
			Failed ($"{step} failed due to {reason}", ex);
		}

		internal void Failed (string? message = null, Exception? ex = null)
		{
			timer.Stop ();

			if (!string.IsNullOrEmpty (message))
				analyticsEvent?.AddData (MessagingAnalytics.GetNamespace (connectionId) + "." + "Error", message!);

			if (ex is not null && analyticsEvent is not null)
				analyticsEvent.Fault = ex;

			analyticsEvent?.AddData (MessagingAnalytics.GetNamespace (connectionId) + "." + "Succeeded", false);
		}

		internal void Succeeded ()
		{
			timer.Stop ();

			analyticsEvent?.AddData (MessagingAnalytics.GetNamespace (connectionId) + "." + nameof (Succeeded), true);
			// The cast truncates to whole seconds, so an attempt of 2.9 seconds records 2.
			analyticsEvent?.AddData (MessagingAnalytics.GetNamespace (connectionId) + "." + "TimeEllapsedSeconds", (int)timer.Elapsed.TotalSeconds);
		}

		internal void End (IEventStream eventStream)
		{
			// An event with no data is neither pushed nor cleared; after Begin it always holds at
			// least the four flags.
			if (analyticsEvent is not null && analyticsEvent.Data.Any ()) {
				eventStream.Push (analyticsEvent);
				analyticsEvent = null;
			}
		}
	}
}
