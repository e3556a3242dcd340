namespace Xamarin.Messaging
{
	/// <summary>
	/// Agent status message.
	/// </summary>
	[Topic("xma/agent-status")]
	public class AgentStatusMessage
	{
		/// <summary>
		/// Gets or sets the agent.
		/// </summary>
		/// <value>The agent.</value>
		public string Agent { get; set; }

		/// <summary>
		/// Gets or sets the version.
		/// </summary>
		/// <value>The version.</value>
		public string Version { get; set; }

		/// <summary>
		/// Gets or sets the status.
		/// </summary>
		/// <value>The status.</value>
		public AgentStatus Status { get; set; }

		/// <summary>
		/// Gets or sets the error.
		/// </summary>
		/// <value>The error.</value>
		public string Error { get; set; }
	}
	
	/// <summary>
	/// Request agent version result.
	/// </summary>
	public class AgentVersionResult
	{
		/// <summary>
		/// Gets or sets the client identifier.
		/// </summary>
		/// <value>The client identifier.</value>
		public string ClientId { get; set; }

		/// <summary>
		/// Gets or sets the version.
		/// </summary>
		/// <value>The version.</value>
		public string Version { get; set; }
	}
}
