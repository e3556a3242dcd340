using System;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Ssh.Exceptions
{
	/// <summary>
	/// Raised when an agent can't be installed on the server.
	/// </summary>
	public class AgentInstallationException : MessagingException
	{
		/// <summary>
		/// AgentName identifies the agent that failed to install; InstallAsync wraps every failure
		/// in this.
		/// </summary>
		public AgentInstallationException(string agentName, string message, Exception innerException)
			: base(message, innerException) => AgentName = agentName;

		public string AgentName { get; }
	}
}
