using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// Handles stop agent requests.
	/// </summary>
	public class StopAgentHandler : RequestHandler<StopAgentMessage>
	{
		readonly Agent agent;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Xamarin.Messaging.Client.StopAgentHandler"/> class.
		/// </summary>
		/// <param name="agent">Agent.</param>
		public StopAgentHandler(Agent agent) => this.agent = agent;

		protected override async Task ExecuteAsync(StopAgentMessage message)
		{
			// Acts only when the message targets this agent's client. Any other client id is
			// ignored.
			if (message.ClientId == agent.Client.Id)
				await agent.StopAsync().ConfigureAwait(false);
		}
	}
}
