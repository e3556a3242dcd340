namespace Xamarin.Messaging
{
	/// <summary>
	/// Message for registering an agent.
	/// </summary>
	[Topic("xma/register-agent")]
	public class RegisterAgentMessage
	{
		/// <summary>
		/// Gets or sets the agent.
		/// </summary>
		/// <value>The agent.</value>
		public AgentInfo Agent { get; set; }
	}
}
