namespace Xamarin.Messaging
{
	/// <summary>
	/// Ping various agents.
	/// </summary>
	[Topic("xma/ping/{client}", "xma/ping/{ClientId}")]
	public class PingMessage
	{
		/// <summary>
		/// Gets or sets the client identifier.
		/// </summary>
		/// <value>The client identifier.</value>
		public string ClientId { get; set; }
	}
}
