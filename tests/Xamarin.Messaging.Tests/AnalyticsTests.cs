/*
 * Checks MessagingAnalytics.Report through a list-backed IEventStream: one report pushes exactly
 * one MessagingAnalyticsEvent keyed by the name, capitalized and dotted, plus the property, e.g.
 * "xamarin/xma/connect" and "result" give "Xamarin.Xma.Connect.result".
 */
using System.Collections.Generic;
using Merq;
using Xamarin.Messaging.Analytics;
using Xunit;

namespace Xamarin.Messaging.Tests
{
	public class AnalyticsTests
	{
		class EventStream : IEventStream
		{
			public List<object> Events { get; } = new List<object> ();

			public void Push<TEvent> (TEvent args) => Events.Add (args);
		}

		[Fact]
		public void Report_PushesTheEventWithItsNamespacedData ()
		{
			var stream = new EventStream ();

			MessagingAnalytics.Report ("xamarin/xma/connect", "result", true, stream);

			var analyticsEvent = Assert.IsType<MessagingAnalyticsEvent> (Assert.Single (stream.Events));
			Assert.Equal ("xamarin/xma/connect", analyticsEvent.Name);
			Assert.Equal (true, analyticsEvent.Data["Xamarin.Xma.Connect.result"]);
		}
	}
}
