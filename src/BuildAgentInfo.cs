using static Xamarin.Messaging.MessagingContext;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Describes the Build agent.
	/// </summary>
	public class BuildAgentInfo : AgentInfo
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.BuildAgentInfo"/> class.
		/// </summary>
		public BuildAgentInfo() : base("Build", GetVersion())
		{
		}

		/// <summary>
		/// Gets the instance.
		/// </summary>
		/// <value>The instance.</value>
		public static AgentInfo Instance { get; } = new BuildAgentInfo();
	}
}
