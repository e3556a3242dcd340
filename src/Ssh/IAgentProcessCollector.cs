using System.Collections.Generic;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// Agents are tracked by process id alone. Whether collecting the same id twice adds a
	/// duplicate is up to the implementation.
	/// </summary>
	public interface IAgentProcessCollector
	{
		/// <summary>
		/// All collected agent processes
		/// </summary>
		IEnumerable<int> AgentProcesses { get; }

		/// <summary>
		/// Collects an existing agent running on the server based on his process id
		/// </summary>
		/// <param name="processId">Running process that identifies the agent started on the server</param>
		void CollectAgentProcess (int processId);
	}
}
