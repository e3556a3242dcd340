namespace Xamarin.Messaging
{
	/// <summary>
	/// Request the latest version of an agent.
	/// </summary>
	[Topic("xma/version/{client}", "xma/version/{ClientId}")]
	public class GetAgentVersionMessage
	{
		/// <summary>
		/// Gets or sets the client identifier.
		/// </summary>
		/// <value>The client identifier.</value>
		public string ClientId { get; set; }
	}
}
