/*
 * Wraps System.IO.DirectoryInfo behind IDirectoryInfo for paths that need no long-path handling.
 * Instances come only from Get, and Parent builds a fresh wrapper from the parent's full path.
 */
namespace Xamarin.Messaging.Build
{
	/// <summary>
	/// <see cref="IDirectoryInfo"/> of an ordinary path.
	/// </summary>
	public class DirectoryInfo : IDirectoryInfo
	{
		readonly System.IO.DirectoryInfo info;

		DirectoryInfo(string path) => info = new System.IO.DirectoryInfo(path);

		public static IDirectoryInfo Get(string path) => new DirectoryInfo(path);

		public string Name => info.Name;

		public string FullName => info.FullName;

		public bool IsLongPath => false;

		/// <summary>
		/// Null at a root, where System.IO reports no parent.
		/// </summary>
		public IDirectoryInfo Parent => info.Parent == null ? null : new DirectoryInfo(info.Parent.FullName);

		public bool Exists() => System.IO.Directory.Exists(FullName);

		public void Create() => info.Create();
	}
}
