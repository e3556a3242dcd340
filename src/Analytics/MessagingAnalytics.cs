/*
 * Holds the shared analytics base id and the single Connection, Reconnection and Disconnection
 * trackers built from it. It also publishes ad-hoc events and turns ids into dotted property-key
 * namespaces.
 */
namespace Xamarin.Messaging.Analytics
{
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Threading;
	using Merq;

	public static class MessagingAnalytics
	{
		static readonly string baseId = "xamarin/xma/";

		internal static Connection Connection = new Connection (baseId);
		internal static Reconnection Reconnection = new Reconnection (baseId);
		internal static Disconnection Disconnection = new Disconnection (baseId);

		public static void Report (string id, string property, object data, IEventStream eventStream) => Report (id, new Dictionary<string, object> { { property, data } }, eventStream);

		public static void Report (string id, IDictionary<string, object> data, IEventStream eventStream)
		{
			// Removes the base id if present and then adds it back once, so "connection" and
			// "xamarin/xma/connection" both end up as "xamarin/xma/connection".
			id = id.StartsWith (baseId) ? id.Replace (baseId, string.Empty) : id;
			id = baseId + id;

			var analyticsEvent = new MessagingAnalyticsEvent (id);

			foreach (var kvp in data)
				analyticsEvent.AddData (GetNamespace (id) + "." + kvp.Key, kvp.Value);

			eventStream.Push (analyticsEvent);
		}

		/// <summary>
		/// Title-cases each '/'-separated segment with the current thread's culture and joins the
		/// segments with dots, so "xamarin/xma/connection" gives "Xamarin.Xma.Connection". With
		/// null, the base id's trailing slash leaves an empty last segment, giving "Xamarin.Xma.".
		/// </summary>
		public static string GetNamespace (string id = null)
		{
			id = id ?? baseId;

			var culture = Thread.CurrentThread.CurrentCulture;
			var parts = id.Split ('/').Select (x => culture.TextInfo.ToTitleCase (x));

			return string.Join (".", parts);
		}
	}
}
