using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// Handles version agent requests.
	/// </summary>
	public class AgentVersionHandler : RequestHandler<GetAgentVersionMessage, AgentVersionResult>
	{
		private readonly Agent agent;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Xamarin.Messaging.Client.AgentVersionHandler"/> class.
		/// </summary>
		/// <param name="agent">Agent.</param>
		public AgentVersionHandler(Agent agent) => this.agent = agent;

		/// <inheritdoc />
		protected override async Task<AgentVersionResult> ExecuteAsync(GetAgentVersionMessage message) =>
			await Task.Run(() =>
			{
				// Only a message addressed to this agent's client gets the real version. Any other
				// client ID is echoed back with an empty version string.
				return message.ClientId == agent.Client.Id
					? new AgentVersionResult { ClientId = agent.Client.Id, Version = agent.Version }
					// ignore version messages for other clients
					: new AgentVersionResult { ClientId = message.ClientId, Version = string.Empty };
			}).ConfigureAwait(false);
	}
}
