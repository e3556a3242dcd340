using System.Threading.Tasks;
using System.Net.Mqtt;

namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// UnsubscribeAsync takes only the topic, so a subscription is identified by its topic alone,
	/// not by topic plus priority.
	/// </summary>
	public interface ITopicSubscriber
	{
		/// <summary>
		/// Subscribe to the specified topic and filter.
		/// </summary>
		/// <returns>The subscribe async.</returns>
		/// <param name="topic">Topic to subscribe to</param>
		/// <param name="priority"><see cref="T:Xamarin.Messaging.Client.MessagePriority"/> to subscribe with</param>
		Task SubscribeAsync (string topic, MessagePriority priority);
		/// <summary>
		/// Unsubscribe from the specified topic and all subentities
		/// </summary>
		/// <returns>The unsubscribe async.</returns>
		/// <param name="topic">Topic to unsubscribe from</param>
		Task UnsubscribeAsync (string topic);
	}
}
