/*
 * Hands every item in Files to the session's TaskRunner in one blocking call. Any exception is
 * logged as an error and returns false, and Cancel blocks while cancelling the session's
 * connection.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;

namespace Xamarin.Messaging.Build.Client.Tasks
{
	public class CopyFilesToBuildServer : Task, ICancelableTask
	{
		public ITaskItem[] Files { get; set; }
		public string SessionId { get; set; }

		public override bool Execute()
		{
			try
			{
				var taskRunner = new TaskRunner(SessionId, BuildEngine4);
				// Each item's local path is its ItemSpec, and its server path is its TargetPath
				// metadata converted by PlatformPath.GetPathForUnix.
				taskRunner.CopyItemsAsync(this, Files, item => item.ItemSpec, item => PlatformPath.GetPathForUnix(item.GetMetadata("TargetPath"))).Wait();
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
