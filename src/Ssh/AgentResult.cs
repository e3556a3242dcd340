namespace Xamarin.Messaging.Ssh
{
	using System.Runtime.ExceptionServices;

	/// <summary>
	/// Outcome of starting an agent. The parameterless constructor leaves Agent null and Started
	/// false. When the start failed, ErrorInfo can be rethrown with its original stack trace.
	/// </summary>
	public class AgentResult
	{
		/// <summary>
		/// Represents the result of a agent start.
		/// </summary>
		public AgentResult () {}

		/// <summary>
		/// Represents the result of an agent start.
		/// </summary>
		/// <param name="agent">Info of agent associated with this result.</param>
		/// <param name="started">Whether the agent was successfuly started.</param>
		/// <param name="message">Agent status message or error message.</param>
		/// <param name="errorInfo">Agent error info in case it was not started.</param>
		public AgentResult (AgentInfo agent, bool started, string? message = null, ExceptionDispatchInfo? errorInfo = null)
		{
			Agent = agent;
			Started = started;
			Message = message;
			ErrorInfo = errorInfo;
		}

		/// <summary>
		/// Gets or sets the info of the agent.
		/// </summary>
		/// <value>Info of the agent.</value>
		public AgentInfo? Agent { get; set; }

		/// <summary>
		/// Returns if it was started.
		/// </summary>
		/// <value>If the agent was successfuly started.</value>
		public bool Started { get; set; }

		/// <summary>
		/// Gets a message.
		/// </summary>
		/// <value>Agent status message or error message if not started.</value>
		public string? Message { get; set; }

		/// <summary>
		/// Gets error info if failed.
		/// </summary>
		/// <value>Agent error info.</value>
		public ExceptionDispatchInfo? ErrorInfo { get; set; }
	}
}
