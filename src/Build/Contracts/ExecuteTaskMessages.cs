using System.Collections.Generic;
using Microsoft.Build.Framework;

namespace Xamarin.Messaging.Build.Contracts
{
	/// <summary>
	/// Runs a task on the build server.
	/// </summary>
	[Topic("xma/build/execute-task")]
	public class ExecuteTaskMessage
	{
		public string SessionId { get; set; }

		public string AppName { get; set; }

		/// <summary>
		/// Gets or sets the full name of the task type.
		/// </summary>
		public string TaskName { get; set; }

		/// <summary>
		/// Gets or sets the task inputs, serialized by the TaskSerializer.
		/// </summary>
		public string Inputs { get; set; }
	}

	/// <summary>
	/// Result of a task run on the build server.
	/// </summary>
	public class ExecuteTaskResult
	{
		/// <summary>
		/// Return value of the remote task run; LogEntries holds what it logged while running.
		/// </summary>
		public bool Result { get; set; }

		public IEnumerable<LogEntry> LogEntries { get; set; }

		/// <summary>
		/// Gets or sets the task outputs, serialized by the TaskSerializer.
		/// </summary>
		public string Output { get; set; }
	}

	/// <summary>
	/// A message, warning or error that a task logged on the build server.
	/// </summary>
	public class LogEntry
	{
		public LogEntryType MessageType { get; set; }

		public MessageImportance Importance { get; set; }

		public string Message { get; set; }

		public string Code { get; set; }
	}
}
