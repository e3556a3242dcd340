/*
 * Serializable copy of an MSBuild task item, holding its spec and custom metadata; ToTaskItem
 * rebuilds a TaskItem with the spec converted for the current platform.
 */
using System.Collections;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Xamarin.Messaging.Build.Serialization
{
	public class SerializableTaskItem
	{
		public SerializableTaskItem () {}

		public SerializableTaskItem (ITaskItem item)
		{
			ItemSpec = item.ItemSpec;
			Metadata = item.CloneCustomMetadata ();
		}

		public string ItemSpec { get; set; }
		public IDictionary Metadata { get; set; }

		public ITaskItem ToTaskItem ()
		{
			return new TaskItem (PlatformPath.GetPathForCurrentPlatform(ItemSpec), Metadata);
		}
	}
}
