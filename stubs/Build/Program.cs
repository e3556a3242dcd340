// Stand-in for the Mac-side Build agent, which is not in this tree: an Agent named as BuildAgentInfo,
// started by AgentConsoleRunner from its command line. Its handlers work in the server build folder of
// each app and session (PlatformPath.GetServerBuildPath): they compare, copy and read items, and run
// tasks that the client's TaskRunner sends, found by name among the assemblies beside this program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Build.Framework;
using Xamarin.Messaging.Build.Contracts;
using Xamarin.Messaging.Build.Serialization;
using Xamarin.Messaging.Client;

namespace Xamarin.Messaging.Build
{
	static class Program
	{
		static void Main (string[] args)
		{
			var arguments = new AgentArgumentsParser ().ParseArguments (args);
			var agent = new BuildAgent (arguments.Version ?? MessagingContext.GetVersion (), arguments.VersionInfo);
			new AgentConsoleRunner<BuildAgent> (agent, arguments).RunAsync ().Wait ();
		}
	}

	public class BuildAgent : Agent
	{
		public BuildAgent (string version, string versionInfo)
		{
			Version = version;
			VersionInfo = versionInfo ?? version;
		}

		public override string Name => BuildAgentInfo.Instance.Name;

		public override string Version { get; }

		public override string VersionInfo { get; }

		protected override async Task RegisterCustomHandlersAsync (MessageHandlerManager manager)
		{
			await TryRegisterHandlerAsync (new CompareItemsHandler ()).ConfigureAwait (false);
			await TryRegisterHandlerAsync (new CopyItemHandler ()).ConfigureAwait (false);
			await TryRegisterHandlerAsync (new GetItemHandler ()).ConfigureAwait (false);
			await TryRegisterHandlerAsync (new ExecuteTaskHandler ()).ConfigureAwait (false);
		}

		static string GetPath (string appName, string sessionId, string itemSpec) =>
			PlatformPath.GetServerBuildPath (appName, sessionId, itemSpec);

		static string GetHash (string file)
		{
			using (var algorithm = Hash.GetAlgorithm ())
			using (var stream = File.OpenRead (file))
				return algorithm.ComputeHashAsString (stream);
		}

		class CompareItemsHandler : RequestHandler<CompareItemsMessage, CompareItemsResult>
		{
			protected override Task<CompareItemsResult> ExecuteAsync (CompareItemsMessage message) =>
				Task.FromResult (new CompareItemsResult {
					MissingFiles = (message.Items ?? new List<TaskItemInfo> ()).Where (item => {
						var file = GetPath (message.AppName, message.SessionId, item.ItemSpec);
						return !File.Exists (file) || !string.Equals (GetHash (file), item.Hash, StringComparison.OrdinalIgnoreCase);
					}).Select (item => item.ItemSpec).ToList (),
				});
		}

		class CopyItemHandler : RequestHandler<CopyItemMessage>
		{
			protected override Task ExecuteAsync (CopyItemMessage message)
			{
				var file = GetPath (message.AppName, message.SessionId, message.ItemSpec);
				Directory.CreateDirectory (Path.GetDirectoryName (file));
				File.WriteAllBytes (file, message.Content ?? new byte[0]);
				return Task.CompletedTask;
			}
		}

		class GetItemHandler : RequestHandler<GetItemMessage, GetItemResult>
		{
			protected override Task<GetItemResult> ExecuteAsync (GetItemMessage message)
			{
				var file = new System.IO.FileInfo (GetPath (message.AppName, message.SessionId, message.ItemSpec));
				var result = new GetItemResult { FileExists = file.Exists };
				if (file.Exists) {
					result.FileLengthExceedsLimit = message.LimitLength > 0 && file.Length > message.LimitLength;
					if (!result.FileLengthExceedsLimit)
						result.Content = File.ReadAllBytes (file.FullName);
				}
				return Task.FromResult (result);
			}
		}

		class ExecuteTaskHandler : RequestHandler<ExecuteTaskMessage, ExecuteTaskResult>
		{
			static readonly object buildFolderLock = new object ();
			readonly TaskSerializer serializer = new TaskSerializer ();

			protected override Task<ExecuteTaskResult> ExecuteAsync (ExecuteTaskMessage message) => Task.Run (() => {
				var taskType = FindTaskType (message.TaskName);
				var task = (ITask)serializer.Deserialize (message.Inputs, taskType);
				var engine = new LogEntriesBuildEngine ();
				task.BuildEngine = engine;
				var buildFolder = GetPath (message.AppName, message.SessionId, string.Empty);
				Directory.CreateDirectory (buildFolder);

				bool result;
				// The build folder is the current directory of the task, as the project folder is on the client.
				lock (buildFolderLock) {
					var current = Directory.GetCurrentDirectory ();
					Directory.SetCurrentDirectory (buildFolder);
					try {
						result = task.Execute ();
					} finally {
						Directory.SetCurrentDirectory (current);
					}
				}

				return new ExecuteTaskResult { Result = result, LogEntries = engine.Entries, Output = serializer.SerializeOutputs (task) };
			});

			static Type FindTaskType (string taskName)
			{
				var folder = Path.GetDirectoryName (typeof (BuildAgent).Assembly.Location);
				var assemblies = AppDomain.CurrentDomain.GetAssemblies ()
					.Concat (Directory.GetFiles (folder, "*.dll").Select (file => {
						try {
							return Assembly.LoadFrom (file);
						} catch (BadImageFormatException) {
							return null;
						}
					}));

				return assemblies.Where (assembly => assembly != null).Select (assembly => assembly.GetType (taskName)).FirstOrDefault (type => type != null)
					?? throw new TypeLoadException ($"Task '{taskName}' was not found beside the Build agent");
			}
		}

		class LogEntriesBuildEngine : IBuildEngine
		{
			public List<LogEntry> Entries { get; } = new List<LogEntry> ();

			public bool ContinueOnError => false;
			public int LineNumberOfTaskNode => 0;
			public int ColumnNumberOfTaskNode => 0;
			public string ProjectFileOfTaskNode => string.Empty;

			public bool BuildProjectFile (string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) => false;
			public void LogCustomEvent (CustomBuildEventArgs e) => Add (LogEntryType.Message, MessageImportance.Normal, e.Message, null);
			public void LogErrorEvent (BuildErrorEventArgs e) => Add (LogEntryType.Error, MessageImportance.High, e.Message, e.Code);
			public void LogMessageEvent (BuildMessageEventArgs e) => Add (LogEntryType.Message, e.Importance, e.Message, null);
			public void LogWarningEvent (BuildWarningEventArgs e) => Add (LogEntryType.Warning, MessageImportance.High, e.Message, e.Code);

			void Add (LogEntryType type, MessageImportance importance, string message, string code)
			{
				lock (Entries)
					Entries.Add (new LogEntry { MessageType = type, Importance = importance, Message = message, Code = code });
			}
		}
	}
}
