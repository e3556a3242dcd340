using System;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Ssh.Exceptions
{
	/// <summary>
	/// Raised when an agent can't be started on the server.
	/// </summary>
	public class AgentInitializationException : MessagingException
	{
		/// <summary>
		/// AgentName identifies the agent that failed to start; message and inner exception pass
		/// through.
		/// </summary>
		public AgentInitializationException(string agentName, string message, Exception innerException)
			: base(message, innerException) => AgentName = agentName;

		public string AgentName { get; }
	}
}
