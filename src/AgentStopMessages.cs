namespace Xamarin.Messaging
{
	/// <summary>
	/// Message for shutting the broker agent down.
	/// </summary>
	[Topic("xma/shutdown")]
	public class ShutdownMessage
	{
	}
	
	/// <summary>
	/// Message for stopping an agent
	/// </summary>
	[Topic("xma/stop-agent/{client}", "xma/stop-agent/{ClientId}")]
	public class StopAgentMessage
	{
		/// <summary>
		/// Gets or sets the client identifier.
		/// </summary>
		/// <value>The client identifier.</value>
		public string ClientId { get; set; }
	}
}
