using System.Diagnostics;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Xamarin.Messaging.Build.Client
{
	/// <summary>
	/// Messaging context of the build tasks; the version and the parent process are handed on to <see cref="MessagingContext"/>.
	/// </summary>
	public static class MessagingBuildContext
	{
		/// <summary>
		/// Null until SetLogger is called; GetBuildVerbosity then reports Information.
		/// </summary>
		static TaskLoggingHelper logger;

		/// <summary>
		/// Gets a value indicating whether the build runs inside a parent process (an IDE).
		/// </summary>
		public static bool HasParentProcess { get; private set; }

		public static void Initialize(string version) => MessagingContext.SetVersion(version);

		public static void SetLogger(TaskLoggingHelper log) => logger = log;

		public static void SetParentProcess(string processId)
		{
			// A null or empty id counts as no parent process and is handed on as null, so both
			// contexts agree on it.
			HasParentProcess = !string.IsNullOrEmpty(processId);
			MessagingContext.SetParentProcess(HasParentProcess ? processId : null);
		}

		/// <summary>
		/// Gets the verbosity of the build log: verbose when it shows low importance messages.
		/// </summary>
		public static SourceLevels GetBuildVerbosity() =>
			logger != null && logger.LogsMessagesOfImportance(MessageImportance.Low) ? SourceLevels.Verbose : SourceLevels.Information;
	}
}
