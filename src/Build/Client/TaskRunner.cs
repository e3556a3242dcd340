/*
 * Runs an MSBuild task on a remote build server through a build client that is opened lazily and
 * cached for the session. RunAsync uploads the task's input files, serializes the task's input
 * properties and executes the task remotely by its full type name. It then replays the returned
 * log entries into the local logger and copies the deserialized output properties back onto the
 * task. Output items also get empty local files. Every copy path first filters files locally, then
 * asks the server which target paths still need uploading, and uploads those concurrently.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xamarin.Messaging.Build.Contracts;
using Xamarin.Messaging.Build.Serialization;
using Properties = Xamarin.Messaging.Build.Client.Properties;
using Task = Microsoft.Build.Utilities.Task;

namespace Xamarin.Messaging.Build.Client
{
	public class TaskRunner
	{
		readonly string sessionId;
		readonly IBuildEngine4 engine;
		readonly ITaskSerializer serializer;

		/// <summary>
		/// Null until InitializeBuildClientAsync gets a client from a connected session; after that
		/// it is reused by every later call on this runner.
		/// </summary>
		IBuildClient buildClient;

		public TaskRunner (string sessionId, IBuildEngine4 engine)
		{
			this.sessionId = sessionId;
			this.engine = engine;
			serializer = new TaskSerializer ();
		}

		public async Task<bool> RunAsync (Task task)
		{
			// Routes logging from the messaging layer into this task's log before any connection
			// work starts.
			MessagingBuildContext.SetLogger (task.Log);
			task.Log.LogPerf (task, Properties.Resources.TaskRunner_Started);
			// An unavailable connection makes the task fail without an error being logged here.
			if (!await InitializeBuildClientAsync (task).ConfigureAwait (false))
				return false;

			try {
				await CopyTaskInputsAsync (task).ConfigureAwait (false);
				task.Log.LogPerf (task, Properties.Resources.TaskRunner_Serializing);
				var inputs = serializer.SerializeInputs (task);
				task.Log.LogPerf (task, Properties.Resources.TaskRunner_Executing);
				// The server is told the task only by its full type name, so it must be able to
				// resolve that same type.
				var result = await buildClient.ExecuteTaskAsync(task.GetType ().FullName, inputs).ConfigureAwait (false);
				if (result == null)
					return false;
				LogMessages (task, result.LogEntries);
				// A remote task that returns true but logged any error entry still counts as
				// failed locally.
				bool success = result.Result && !result.LogEntries.Any (entry => entry.MessageType == LogEntryType.Error);
				// Outputs are applied only on success with a non-empty payload, so a failed run
				// leaves the task's output properties untouched.
				if (success && !string.IsNullOrEmpty (result.Output)) {
					task.Log.LogPerf (task, Properties.Resources.TaskRunner_Deserializing);
					var deserializedOutputs = serializer.Deserialize (result.Output, task.GetType ());
					CreateTaskOutputs (task, deserializedOutputs);
				}
				return success;
			} catch (OperationCanceledException) {
				// Cancellation is reported as a warning naming the task type, not as an error.
				task.Log.LogWarning (Properties.Resources.TaskRunner_TaskCanceled, new object[] { task.GetType ().Name });
				return false;
			} catch (Exception e) {
				var normalized = e.Normalize ();
				// The detail is shown only when the normalized exception still wraps an inner
				// exception.
				task.Log.LogErrorFromException (normalized, showStackTrace: false, showDetail: normalized.InnerException != null, file: null);
				return false;
			} finally {
				task.Log.LogPerf (task, Properties.Resources.TaskRunner_Finished);
			}
		}

		public async System.Threading.Tasks.Task CopyInputsAsync (Task task)
		{
			MessagingBuildContext.SetLogger (task.Log);
			if (!await InitializeBuildClientAsync (task).ConfigureAwait (false))
				return;
			await CopyTaskInputsAsync (task).ConfigureAwait (false);
		}

		public async System.Threading.Tasks.Task CopyItemsAsync (Task task, IList<ITaskItem> items, Func<ITaskItem, string> getSourcePath, Func<ITaskItem, string> getTargetPath)
		{
			MessagingBuildContext.SetLogger (task.Log);
			// Null or empty input returns before any connection is attempted.
			if (items == null || !items.Any ())
				return;
			if (!await InitializeBuildClientAsync (task).ConfigureAwait (false))
				return;
			buildClient.ThrowIfCancelled ();

			// Missing and zero-length sources are dropped, then duplicates are removed by
			// ItemSpec, ignoring case. For example, "Out/A.txt" and "out/a.TXT" collapse to the
			// first one.
			items = items.Where (x => ShouldCopySourceFile (getSourcePath (x))).Distinct (new ItemSpecEqualityComparer ()).ToList ();
			if (items.Any ()) {
				task.Log.LogPerf (task, string.Format (Properties.Resources.TaskRunner_Determining, items.Count));
				IEnumerable<ITaskItem> itemsToCopy = await FilterItemsToCopyAsync (task, items, getSourcePath, getTargetPath).ConfigureAwait (false);
				items = itemsToCopy.ToList ();

				if (items.ToList ().Any ()) {
					task.Log.LogPerf (task, string.Format (Properties.Resources.TaskRunner_CopyingFiles, items.Count));

					var uploads = new List<System.Threading.Tasks.Task> ();
					foreach (var item in items) {
						string sourcePath = getSourcePath (item), targetPath = getTargetPath (item);
						// All uploads start at once and are awaited together, so a failure in any
						// upload faults the combined await.
						uploads.Add (buildClient.UploadItemAsync (sourcePath, targetPath));
					}
					await System.Threading.Tasks.Task.WhenAll (uploads).ConfigureAwait (false);
				} else {
					task.Log.LogPerf (task, Properties.Resources.TaskRunner_NoFilesToCopy);
				}
			}
		}

		/// <summary>
		/// Only files that exist and have a length above zero qualify, so empty files are never
		/// uploaded.
		/// </summary>
		bool ShouldCopySourceFile (string path)
		{
			var fileInfo = FileInfo.Get (path, false);
			if (!fileInfo.Exists ())
				return false;

			return fileInfo.Length > 0;
		}

		public async Task<bool> ShouldCopyItemAsync (Task task, ITaskItem item)
		{
			try {
				// Sends a one-item list that uses the ItemSpec as both source and target. Any
				// returned entry means the server wants the file. Unlike the other public methods,
				// this one does not initialize the client first.
				var compareFilesResult = await buildClient.GetItemsToCopyAsync (new List<ITaskItem> { item }, x => x.ItemSpec, y => y.ItemSpec).ConfigureAwait (false);

				return compareFilesResult.Any ();
			} catch (OperationCanceledException) {
				return false;
			} catch (Exception e) {
				task.Log.LogWarningFromException (e);
				return false;
			}
		}

		/// <summary>
		/// Uses the same path on both sides. No task is passed, so no perf messages are logged.
		/// </summary>
		public async System.Threading.Tasks.Task GetFileAsync (string path)
		{
			if (!await InitializeBuildClientAsync ().ConfigureAwait (false))
				return;
			await buildClient.DownloadItemAsync (path, path).ConfigureAwait (false);
		}

		public async System.Threading.Tasks.Task GetFileAsync (Task task, string sourcePath, string targetPath)
		{
			if (!await InitializeBuildClientAsync (task).ConfigureAwait (false))
				return;
			await buildClient.DownloadItemAsync (sourcePath, targetPath).ConfigureAwait (false);
		}

		public void FixReferencedItems (ITaskItem [] items)
		{
			// An item whose BuildSessionId names a different session and that carries a
			// BuildServerPath is redirected to that server path. Items from this session, or items
			// missing either metadata value, keep their ItemSpec.
			foreach (ITaskItem item in items) {
				string sessionId = item.GetMetadata ("BuildSessionId");
				string buildServerPath = item.GetMetadata ("BuildServerPath");
				if (!string.IsNullOrEmpty (sessionId) && sessionId != this.sessionId && !string.IsNullOrEmpty (buildServerPath))
					item.ItemSpec = buildServerPath;
			}
		}

		async Task<bool> InitializeBuildClientAsync (Task task)
		{
			bool initialized = true;
			// Perf messages are logged only on the call that actually attempts the connection.
			if (buildClient == null) {
				task.Log.LogPerf (task, Properties.Resources.TaskRunner_Initializing);
				initialized = await InitializeBuildClientAsync ().ConfigureAwait (false);
				if (initialized)
					task.Log.LogPerf (task, Properties.Resources.TaskRunner_Initialized);
				else
					task.Log.LogPerf (task, Properties.Resources.TaskRunner_NotInitialized);
			}
			return initialized;
		}

		async Task<bool> InitializeBuildClientAsync ()
		{
			if (buildClient != null)
				return true;

			// The connection is looked up by this runner's session id and build engine.
			var connection = await BuildConnection.GetAsync (sessionId, engine).ConfigureAwait (false);
			if (!connection.IsConnected)
				return false;

			buildClient = connection.Client;
			// A connected session whose Client is null still reports failure and leaves the field
			// null, so the next call tries again.
			return buildClient != null;
		}

		async System.Threading.Tasks.Task CopyTaskInputsAsync (Task task)
		{
			buildClient.ThrowIfCancelled ();
			var items = new List<ITaskItem> ();

			// Collects each readable input property's value that is a single ITaskItem, plus every
			// ITaskItem inside enumerable values.
			foreach (var property in GetInputProperties (task)) {
				if (property.CanRead) {
					var value = property.GetValue (task, null);
					var taskItem = value as ITaskItem;
					var taskItemList = value as IEnumerable;
					if (taskItem != null)
						items.Add (taskItem);
					if (taskItemList != null)
						items.AddRange (taskItemList.OfType<ITaskItem> ());
				}
			}

			var remotingTask = task as ITaskCallback;
			if (remotingTask != null)
			{
				// ITaskCallback tasks can veto collected items. Their additional items are added
				// after that filter, so they are not vetoed.
				items = items.Where(x => remotingTask.ShouldCopyToBuildServer(x)).ToList();
				var additionalItemsToBeCopied = remotingTask.GetAdditionalItemsToBeCopied();
				if (additionalItemsToBeCopied != null && additionalItemsToBeCopied.Any())
					items.AddRange(additionalItemsToBeCopied);
			}

			// Existence is checked on ItemSpec as a local path, and duplicates are removed
			// ignoring case.
			items = items.Where (x => System.IO.File.Exists (x.ItemSpec)).Distinct (new ItemSpecEqualityComparer ()).ToList ();
			if (items.Any ()) {
				task.Log.LogPerf (task, string.Format (Properties.Resources.TaskRunner_DeterminingInputs, items.Count));
				var itemsToCopy = await FilterItemsToCopyAsync (task, items, x => x.ItemSpec, y => y.ItemSpec).ConfigureAwait (false);
				items = itemsToCopy.ToList ();

				if (items.ToList ().Any ()) {
					task.Log.LogPerf (task, string.Format (Properties.Resources.TaskRunner_CopyingInputs, items.Count));

					var uploads = new List<System.Threading.Tasks.Task> ();
					foreach (var item in items) {
						var sourcePath = PlatformPath.GetPathForUnix (item.ItemSpec);

						// The metadata must parse as a boolean true (for example "True"). A
						// missing or unparsable value falls back to a normal upload.
						if (bool.TryParse (item.GetMetadata ("IsUnixExecutable"), out var isUnixExecutable) && isUnixExecutable)
							uploads.Add (buildClient.UploadUnixExecutableAsync (sourcePath));
						else
							uploads.Add (buildClient.UploadItemAsync (sourcePath));
					}
					await System.Threading.Tasks.Task.WhenAll (uploads).ConfigureAwait (false);
				} else {
					task.Log.LogPerf (task, Properties.Resources.TaskRunner_NoInputsToCopy);
				}
			}
		}

		IEnumerable<PropertyInfo> GetInputProperties (Task task)
		{
			// An input here is a public writable property that is not declared in the MSBuild
			// Utilities or Tasks assemblies and has no [Output] attribute, including an inherited
			// one.
			foreach (var property in task.GetType ().GetProperties ()) {
				if (!IsBuiltinTaskType (property.DeclaringType)
				    && !property.GetCustomAttributes (typeof (OutputAttribute), true).Any ()
				    && property.CanWrite)
					yield return property;
			}
		}

		bool IsBuiltinTaskType (Type type)
		{
			return type.Assembly == typeof (Microsoft.Build.Utilities.Task).Assembly
				   || type.Assembly == typeof (Microsoft.Build.Tasks.TaskExtension).Assembly;
		}

		void LogMessages (Task task, IEnumerable<LogEntry> logEntries)
		{
			task.Log.LogPerf (task, Properties.Resources.TaskRunner_Logging);

			if (logEntries != null) {
				// Null entries are skipped. Entry types other than the three handled below are
				// ignored.
				foreach (var entry in logEntries.Where (e => e != null)) {
					switch (entry.MessageType) {
					case LogEntryType.Message:
						task.Log.LogMessage (entry.Importance, entry.Message);
						break;
					case LogEntryType.Error:
						// Remote errors carry only their code and text, with no file or line
						// location.
						task.Log.LogError (
							subcategory: null,
							errorCode: entry.Code,
							helpKeyword: null,
							file: null,
							lineNumber: 0,
							columnNumber: 0,
							endLineNumber: 0,
							endColumnNumber: 0,
							message: entry.Message
						);
						break;
					case LogEntryType.Warning:
						// Warnings mirror errors: code and message only, with no location.
						task.Log.LogWarning (
							subcategory: null,
							warningCode: entry.Code,
							helpKeyword: null,
							file: null,
							lineNumber: 0,
							columnNumber: 0,
							endLineNumber: 0,
							endColumnNumber: 0,
							message: entry.Message
						);
						break;
					}
				}
			}
		}

		void CreateTaskOutputs (Task task, object outputs)
		{
			task.Log.LogPerf (task, Properties.Resources.TaskRunner_Creating);

			var taskCallback = task as ITaskCallback;

			foreach (var property in task.GetType ().GetProperties ()) {
				// [Output] is looked up without inheritance. Values are compared by object
				// reference, so a property is copied unless both objects hold the same instance or
				// both are null.
				if (property.GetCustomAttributes (typeof (OutputAttribute), false).Any ()
				    && property.CanRead
				    && property.CanWrite
				    && property.GetValue (task, null) != property.GetValue (outputs, null)) {
					buildClient.ThrowIfCancelled ();

					var value = property.GetValue (outputs, null);
					property.SetValue (task, value, null);

					// A value is either a single item or a collection; the "as" casts send it down
					// the matching path and give null to the other.
					CreateOutputItem (task, taskCallback, value as ITaskItem);
					CreateOutputItems (task, taskCallback, value as IEnumerable);
				}
			}
		}

		void CreateOutputItems (Task task, ITaskCallback taskCallback, IEnumerable items)
		{
			if (items == null)
				return;
			foreach (var item in items.OfType<ITaskItem>())
				CreateOutputItem (task, taskCallback, item);
		}

		internal void CreateOutputItem (Task task, ITaskCallback taskCallback, ITaskItem item)
		{
			// A task implementing ITaskCallback can suppress the local file for any output item.
			if (item == null || (taskCallback != null && !taskCallback.ShouldCreateOutputFile (item)))
				return;

			WriteEmptyOutputFile (task, item.ItemSpec);
		}

		void WriteEmptyOutputFile (Task task, string file)
		{
			// ItemSpecs ending in the directory separator are treated as directories and get no
			// file.
			if (file.EndsWith (System.IO.Path.DirectorySeparatorChar.ToString ()))
				return;

			try {
				task.Log.LogPerf (task, string.Format (Properties.Resources.TaskRunner_CreatingOutput, file));
				var dir = DirectoryInfo.Get (file);
				// An existing directory at that path is left as is.
				if (dir.Exists ())
					return;
				var fi = FileInfo.Get (file, false);
				// An existing file is replaced by an empty one, and a missing parent directory is
				// created first.
				if (fi.Exists ())
					fi.Delete ();
				if (!fi.Directory.Exists ())
					fi.Directory.Create ();
				fi.Create (null);
			} catch (Exception e) {
				// Any file-system failure is downgraded to a warning, so the task's result is
				// unaffected.
				task.Log.LogWarningFromException (e);
			}
		}

		async Task<IEnumerable<ITaskItem>> FilterItemsToCopyAsync (Task task, IList<ITaskItem> items, Func<ITaskItem, string> getSourcePath, Func<ITaskItem, string> getTargetPath)
		{
			try {
				var compareFilesResult = await buildClient.GetItemsToCopyAsync (items, getSourcePath, getTargetPath).ConfigureAwait (false);

				// Keeps the items whose target path appears in the server's answer. A null answer
				// means nothing is copied.
				return compareFilesResult != null ? items.Where (x => compareFilesResult.Contains (getTargetPath (x))) : Enumerable.Empty<ITaskItem> ();
			} catch (OperationCanceledException) {
				// Cancellation is rethrown so callers such as RunAsync can report it. Any other
				// failure becomes a warning and an empty result, so nothing is uploaded.
				throw;
			} catch (Exception e) {
				task.Log.LogWarningFromException (e);
				return Enumerable.Empty<ITaskItem> ();
			}
		}

		/// <summary>
		/// Treats items as equal when their ItemSpecs match by ordinal comparison that ignores
		/// case. The hash uses the same comparer so Distinct stays consistent.
		/// </summary>
		class ItemSpecEqualityComparer : IEqualityComparer<ITaskItem>
		{
			public bool Equals (ITaskItem x, ITaskItem y)
			{
				return string.Equals (x.ItemSpec, y.ItemSpec, StringComparison.OrdinalIgnoreCase);
			}

			public int GetHashCode (ITaskItem obj)
			{
				return StringComparer.OrdinalIgnoreCase.GetHashCode (obj.ItemSpec);
			}
		}
	}
}
