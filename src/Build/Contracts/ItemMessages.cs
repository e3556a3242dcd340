using System.Collections.Generic;

namespace Xamarin.Messaging.Build.Contracts
{
	/// <summary>
	/// An item of the build folder and the hash of its content.
	/// </summary>
	public class TaskItemInfo
	{
		public string ItemSpec { get; set; }

		/// <summary>
		/// Hash of the content as the client has it, compared with the copy in the build folder.
		/// </summary>
		public string Hash { get; set; }
	}

	/// <summary>
	/// Asks which items are missing from the build folder or differ from their hashes.
	/// </summary>
	[Topic("xma/build/compare-items")]
	public class CompareItemsMessage
	{
		public string AppName { get; set; }

		public string SessionId { get; set; }

		/// <summary>
		/// Items to check; CompareItemsResult lists the ItemSpecs missing or differing.
		/// </summary>
		public List<TaskItemInfo> Items { get; set; }
	}

	/// <summary>
	/// Items to copy to the build folder.
	/// </summary>
	public class CompareItemsResult
	{
		/// <summary>
		/// ItemSpecs to send with CopyItemMessage.
		/// </summary>
		public IEnumerable<string> MissingFiles { get; set; }
	}

	/// <summary>
	/// Writes an item into the build folder.
	/// </summary>
	[Topic("xma/build/copy-item")]
	public class CopyItemMessage
	{
		public string AppName { get; set; }

		public string SessionId { get; set; }

		public string ItemSpec { get; set; }

		/// <summary>
		/// Whole content of the item, carried in one message.
		/// </summary>
		public byte[] Content { get; set; }
	}

	/// <summary>
	/// Reads an item of the build folder, up to a length limit.
	/// </summary>
	[Topic("xma/build/get-item")]
	public class GetItemMessage
	{
		public string AppName { get; set; }

		public string SessionId { get; set; }

		public string ItemSpec { get; set; }

		/// <summary>
		/// Length checked against the item; GetItemResult.FileLengthExceedsLimit reports when it is
		/// over.
		/// </summary>
		public int LimitLength { get; set; }
	}

	/// <summary>
	/// Content of an item of the build folder.
	/// </summary>
	public class GetItemResult
	{
		public bool FileExists { get; set; }

		public bool FileLengthExceedsLimit { get; set; }

		public byte[] Content { get; set; }
	}

	/// <summary>
	/// Cancels the builds of the client.
	/// </summary>
	[Topic("xma/build/cancel")]
	public class CancelBuildMessage
	{
	}
}
