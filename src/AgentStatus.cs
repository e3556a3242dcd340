namespace Xamarin.Messaging
{
	/// <summary>
	/// Status of an agent.
	/// </summary>
	public enum AgentStatus
	{
		Unknown,
		Installing,
		/// <summary>
		/// Starting and Running both count as a running build agent.
		/// </summary>
		Starting,
		Running,
		Stopping,
		Disconnected,
		Failed,
	}
}
