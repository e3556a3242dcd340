using System.Net.Mqtt;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Message priority extensions.
	/// </summary>
	public static class MessagePriorityExtensions
	{
		/// <summary>
		/// Gets the <see cref="MqttQualityOfService"/> for this priority.
		/// </summary>
		/// <returns>The quality of service.</returns>
		/// <param name="priority">Priority.</param>
		public static MqttQualityOfService AsQualityOfService(this MessagePriority priority) =>
			(MqttQualityOfService)priority;
	}
}
