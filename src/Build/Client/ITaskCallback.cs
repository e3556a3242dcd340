using System.Collections.Generic;

using Microsoft.Build.Framework;

namespace Xamarin.Messaging.Build.Client
{
	/// <summary>
	/// Lets a task decide, item by item, what goes to the build server and what comes back.
	/// GetAdditionalItemsToBeCopied covers items that are not inputs or outputs but may still
	/// change remotely.
	/// </summary>
	public interface ITaskCallback
	{
		/// <summary>
		/// Should an item be copied from local to server?
		/// </summary>
		/// <returns><c>true</c>, if copy to build server was shoulded, <c>false</c> otherwise.</returns>
		/// <param name="item">Item to be copied</param>
		bool ShouldCopyToBuildServer (ITaskItem item);
		/// <summary>
		/// Should ITaskItem.OutputFile be copied from remote to local?
		/// </summary>
		/// <returns><c>true</c>, if create output file was shoulded, <c>false</c> otherwise.</returns>
		/// <param name="item">Item to be created</param>
		bool ShouldCreateOutputFile (ITaskItem item);

		/// <summary>
		/// Gets a list of other items that may need to be updated locally after executing the task remotely
		/// </summary>
		/// <returns>The additional items to be copied.</returns>
		IEnumerable<ITaskItem> GetAdditionalItemsToBeCopied ();
	}
}
