namespace Xamarin.Messaging
{
	/// <summary>
	/// Query active agents.
	/// </summary>
	[Topic("xma/agents")]
	public class GetActiveAgentsMessage
	{
	}
	
	/// <summary>
	/// Get active agents result.
	/// </summary>
	public class GetActiveAgentsResult
	{
		/// <summary>
		/// Gets or sets the active agents.
		/// </summary>
		/// <value>The active agents.</value>
		public AgentInfo[] ActiveAgents { get; set; }
	}
	
	/// <summary>
	/// Query active clients.
	/// </summary>
	[Topic("xma/clients")]
	public class GetActiveClientsMessage
	{
	}

	/// <summary>
	/// Get active clients result.
	/// </summary>
	public class GetActiveClientsResult
	{
		/// <summary>
		/// Gets or sets the active clients.
		/// </summary>
		/// <value>The active clients.</value>
		public string[] ActiveClients { get; set; }
	}
}
