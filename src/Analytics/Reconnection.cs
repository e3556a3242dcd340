/*
 * Publishes a one-off analytics event for each reconnection attempt, recording under its derived
 * namespace whether the attempt succeeded; nothing is kept between calls.
 */
namespace Xamarin.Messaging.Analytics
{
	using Merq;

	class Reconnection
	{
		readonly string reconnectionId;

		internal Reconnection (string baseId) => reconnectionId = baseId + "reconnection";

		internal void Report (bool succeeded, IEventStream eventStream)
		{
			var analyticsEvent = new MessagingAnalyticsEvent (reconnectionId);
			analyticsEvent.AddData (MessagingAnalytics.GetNamespace (reconnectionId) + "." + "Succeeded", succeeded);

			eventStream.Push (analyticsEvent);
		}
	}
}
