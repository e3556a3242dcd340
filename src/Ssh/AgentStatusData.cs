/*
 * Read-only status report for one agent, set at construction; Error defaults to an empty string
 * rather than null.
 */
namespace Xamarin.Messaging.Ssh
{
	public class AgentStatusData
	{
		public AgentStatusData(AgentInfo agent, AgentStatus status, string error = "")
		{
			Agent = agent;
			Status = status;
			Error = error;
		}

		public AgentInfo Agent { get; }

		public AgentStatus Status { get; }

		public string Error { get; }
	}
}
