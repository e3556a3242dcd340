namespace Xamarin.Messaging
{
	/// <summary>
	/// Client status message.
	/// </summary>
	[Topic("xma/client-status")]
	public class ClientStatusMessage
	{
		/// <summary>
		/// Gets or sets the client identifier.
		/// </summary>
		/// <value>The client identifier.</value>
		public string ClientId { get; set; }

		/// <summary>
		/// Gets or sets the status.
		/// </summary>
		/// <value>The status.</value>
		public ClientStatus Status { get; set; }
	}
}
