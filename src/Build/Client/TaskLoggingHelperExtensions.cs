using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Xamarin.Messaging.Build.Client
{
	/// <summary>
	/// Timestamps are local time with milliseconds, e.g. "GenerateBuildSessionId 14:03:07.512
	/// Connecting".
	/// </summary>
	public static class TaskLoggingHelperExtensions
	{
		/// <summary>
		/// Logs a step of a task with its time, at low importance.
		/// </summary>
		public static void LogPerf (this TaskLoggingHelper log, Task task, string message) =>
			log.LogMessage (MessageImportance.Low, "{0} {1:HH:mm:ss.fff} {2}", task.GetType ().Name, DateTime.Now, message);
	}
}
