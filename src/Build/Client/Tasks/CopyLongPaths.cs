using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using Xamarin.Messaging.Build.Client.Properties;

namespace Xamarin.Messaging.Build.Client.Tasks
{
	/// <summary>
	///  Special CopyLongPaths merely to avoid issues with the standard MSBuild Copy task when dealing with
	///  filenames that would be too long or too deep.
	/// </summary>
	public class CopyLongPaths : Task
	{
		 [Required]
		public ITaskItem[] SourceFiles { get; set; }

		[Output]
		public ITaskItem[] DestinationFiles { get; set; }

		[Output]
		public ITaskItem[] CopiedFiles { get; private set; }

		public override bool Execute()
		{
			if (SourceFiles == null || SourceFiles.Length == 0)
			{
				// Nothing to copy counts as success, and both outputs are set to empty arrays
				// rather than left null.
				DestinationFiles = Array.Empty<ITaskItem>();
				CopiedFiles = Array.Empty<ITaskItem>();
				return true;
			}

			if (DestinationFiles == null || DestinationFiles.Length == 0)
			{
				CopiedFiles = Array.Empty<ITaskItem>();
				Log.LogError(Resources.CopyLongPaths_Error_NoDestinationFiles);
				return false;
			}

			// Sources and destinations are paired by index, so the counts must match.
			if (DestinationFiles.Length != SourceFiles.Length)
			{
				Log.LogError(Resources.CopyLongPaths_Error_DestinationFilesDistinct, SourceFiles.Length, DestinationFiles.Length);
				return false;
			}

			// we know we'll need at most DestinationFiles.Length items
			var copiedFiles = new List<ITaskItem>();
			// These are declared outside the loop so the catch can report the pair being copied
			// when it failed.
			ITaskItem sourceTaskItem = null;
			ITaskItem destinationTaskItem = null;

			try
			{
				for (var i = 0; i < DestinationFiles.Length; i++)
				{
					sourceTaskItem = SourceFiles[i];
					destinationTaskItem =  DestinationFiles[i];
					IFileInfo sourceFile = FileInfo.Get(sourceTaskItem.ItemSpec, false);
  					IFileInfo destinationFile = FileInfo.Get(destinationTaskItem.ItemSpec, false);
					// ensure directory is created
					if (!destinationFile.Directory.Exists()) destinationFile.Directory.Create();
					// This runs after the directory check, which used the original destination
					// info. Both sides are then switched to the same long-path mode before
					// copying.
					EnsureLongPathsSupport(ref sourceFile, ref destinationFile);
					sourceFile.CopyTo(destinationFile, true);
					// Only finished copies are recorded. On the first failure the loop stops and
					// CopiedFiles is not assigned.
					copiedFiles.Add(destinationTaskItem);
				}

				CopiedFiles = copiedFiles.ToArray();
				return true;
			}
			catch (Exception e)
			{
				Log.LogError(Resources.CopyLongPaths_Error_Unexpected, sourceTaskItem.ItemSpec, destinationTaskItem.ItemSpec, e.Message);
				return false;
			}
		}

		/// <summary>
		///  If one IFileInfo instance can deal with long paths, ensure the other one also does. 
		/// </summary>
		private void EnsureLongPathsSupport(ref IFileInfo sourceFileInfo, ref IFileInfo destinationFileInfo)
		{
			// Afterwards both infos are long-path or neither is. The second check cannot undo this
			// one because it only fires when the source is not long-path.
			if (sourceFileInfo.IsLongPath && !destinationFileInfo.IsLongPath)
			{
				// make destination info be ready to handle long paths
				destinationFileInfo = FileInfo.Get(destinationFileInfo.FullName, true);
			}
			
			if (destinationFileInfo.IsLongPath && !sourceFileInfo.IsLongPath)
			{
				// make source info be ready to handle long paths
				sourceFileInfo = FileInfo.Get(sourceFileInfo.FullName, true);
			}
		}
	}
}
