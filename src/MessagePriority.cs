namespace Xamarin.Messaging
{
	/// <summary>
	/// Message priority, with the value of the MQTT quality of service it stands for.
	/// </summary>
	public enum MessagePriority : byte
	{
		/// <summary>
		/// AsQualityOfService casts these values directly, so they must stay 0, 1 and 2.
		/// </summary>
		Low = 0,
		Medium = 1,
		High = 2,
	}
}
