/*
 * Wraps System.IO.FileInfo behind IFileInfo for ordinary paths, while Get sends long paths to
 * LongFileInfo. Copies go through IFileInfo so either kind can be the target: a long-path
 * destination is written by streaming, and any other destination by System.IO's own copy.
 */
using System.IO;
using System.Runtime.InteropServices;
using Xamarin.Messaging.Build.Client.Properties;

namespace Xamarin.Messaging.Build
{
	/// <summary>
	/// <see cref="IFileInfo"/> of an ordinary path; <see cref="Get"/> gives a <see cref="LongFileInfo"/> for a long Windows path.
	/// </summary>
	public class FileInfo : IFileInfo
	{
		const int MaxPath = 260;
		readonly System.IO.FileInfo info;

		FileInfo(string fileName) => info = new System.IO.FileInfo(fileName);

		public static IFileInfo Get(string path, bool isLongPath = false)
		{
			// Example: on Windows a 300-character path gives a LongFileInfo even when isLongPath
			// is false, and a path of exactly 260 characters already counts as long because of >=;
			// on other systems only the flag chooses it.
			if (isLongPath || (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && path.Length >= MaxPath))
				return new LongFileInfo(path);

			return new FileInfo(path);
		}

		public string Name => info.Name;

		public string FullName => info.FullName;

		public string Extension => info.Extension;

		public bool IsReadOnly => info.IsReadOnly;

		public long Length => info.Length;

		public bool IsLongPath => false;

		public IDirectoryInfo Directory => DirectoryInfo.Get(info.DirectoryName);

		public bool Exists() => File.Exists(FullName);

		public bool Create(string content = null)
		{
			// An existing file is reported as created and its content is left untouched; a missing
			// folder is rethrown, and any other write failure yields false.
			if (Exists())
				return true;

			try
			{
				File.WriteAllText(FullName, content ?? string.Empty);
				return true;
			}
			catch (DirectoryNotFoundException)
			{
				throw;
			}
			catch
			{
				return false;
			}
		}

		public FileStream Open(FileMode mode, FileAccess access) => info.Open(mode, access);

		public IFileInfo CopyTo(string destFileName) => CopyTo(destFileName, false);

		public IFileInfo CopyTo(IFileInfo destFile) => CopyTo(destFile, false);

		public IFileInfo CopyTo(string destFileName, bool overwrite) => CopyTo(Get(destFileName), overwrite);

		public IFileInfo CopyTo(IFileInfo destFile, bool overwrite)
		{
			// A long-path target can't use System.IO's CopyTo, so the bytes are streamed;
			// FileMode.Create truncates an existing target, so the check before it is what keeps
			// overwrite false from replacing the file.
			if (destFile.IsLongPath)
			{
				if (!overwrite && destFile.Exists())
					throw new IOException(string.Format(Resources.IFileInfo_CopyError_FileExists, destFile.FullName));

				using (var source = Open(FileMode.Open, FileAccess.Read))
				using (var target = destFile.Open(FileMode.Create, FileAccess.Write))
					source.CopyTo(target);
				return destFile;
			}

			info.CopyTo(destFile.FullName, overwrite);
			return destFile;
		}

		public void Delete() => info.Delete();
	}
}
