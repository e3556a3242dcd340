/*
 * Declares a contract that aggregates named analytics properties with arbitrary data values.
 */
namespace Xamarin.Messaging.Analytics
{
	public interface IMessagingAnalyticsAggregator
	{
		void Aggregate (string property, object data);
	}
}
