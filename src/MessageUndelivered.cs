namespace Xamarin.Messaging
{
	/// <summary>
	/// Message Not Delivered
	/// </summary>
	public class MessageUndelivered
	{
		/// <summary>
		/// The topic that couldn't be delivered
		/// </summary>
		public string Topic { get; set; }
		/// <summary>
		/// The sender id of the message that couldn't be delivered
		/// </summary>
		public string SenderId { get; set; }
		/// <summary>
		/// The payload that couldn't be delivered
		/// </summary>
		public byte[] Payload { get; set; }
	}
}
