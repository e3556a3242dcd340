/*
 * Runs one file transfer on the session's TaskRunner, passing File's path and a second path, then
 * blocks until it finishes. Any exception is logged as an error and makes the task return false.
 * Cancel blocks while cancelling the session's connection.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;

namespace Xamarin.Messaging.Build.Client.Tasks
{
	public class CopyFileFromBuildServer : Task, ICancelableTask
	{
		public string SessionId { get; set; }

		public ITaskItem File { get; set; }

		public ITaskItem TargetFile { get; set; }

		public override bool Execute()
		{
			var taskRunner = new TaskRunner(SessionId, BuildEngine4);
			var sourceFilename = File.ItemSpec;
			// The second path falls back to File's path when TargetFile is null or has an empty
			// ItemSpec.
			var remoteFilename = string.IsNullOrEmpty(TargetFile?.ItemSpec) ? sourceFilename : TargetFile.ItemSpec;
			try
			{
				taskRunner.GetFileAsync(this, sourceFilename, remoteFilename).Wait();
				return true;
			}
			catch (Exception e)
			{
				Log.LogErrorFromException(e);
				return false;
			}
		}

		public void Cancel() => BuildConnection.CancelAsync(SessionId, BuildEngine4).Wait();
	}
}
