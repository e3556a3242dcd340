namespace Xamarin.Messaging
{
	/// <summary>
	/// Confirmation message.
	/// </summary>
	public class AckMessage
	{
		/// <summary>
		/// Gets or sets the client identifier.
		/// </summary>
		/// <value>The client identifier.</value>
		public string ClientId { get; set; }
	}
}
