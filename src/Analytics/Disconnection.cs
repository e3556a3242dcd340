/*
 * Publishes a one-off analytics event for a disconnection, carrying the given reason under the
 * namespace derived from its id; each call builds and pushes a fresh event, so no state is kept.
 */
namespace Xamarin.Messaging.Analytics
{
	using Merq;

	class Disconnection
	{
		readonly string disconnectionId;

		internal Disconnection (string baseId) => disconnectionId = baseId + "disconnection";

		internal void Report (string reason, IEventStream eventStream)
		{
			var analyticsEvent = new MessagingAnalyticsEvent (disconnectionId);
			analyticsEvent.AddData (MessagingAnalytics.GetNamespace (disconnectionId) + "." + "Reason", reason);

			eventStream.Push (analyticsEvent);
		}
	}
}
