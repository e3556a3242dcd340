using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
#if NET8_0_OR_GREATER
using System.Runtime.Versioning;
#endif

using Xamarin.Messaging.Build.Client.Properties;

namespace Xamarin.Messaging.Build
{
    public class LongFileInfo : IFileInfo
	{
		public LongFileInfo(string fileName)
		{
            if (string.IsNullOrEmpty(fileName) || (fileName == Win32.UNCPrefix))
                throw new ArgumentException(nameof(fileName));

            var path = fileName.StartsWith(Win32.UNCPrefix) ? fileName :
                $"{Win32.UNCPrefix}{fileName}";
            var parts = path.Split(Path.DirectorySeparatorChar);
            var file = parts.LastOrDefault();
            var extension = Path.GetExtension(file);
            var dir = string.Join(Path.DirectorySeparatorChar.ToString(), parts.Take(parts.Length - 1));
            Name = file;
            FullName = path;
            Extension = extension;
            Directory = DirectoryInfo.Get(dir.Replace(Win32.UNCPrefix, string.Empty));
		}

		public string Name { get; }

		public string FullName { get; }

		public string Extension { get; }

		public bool IsReadOnly => (Win32.GetFileAttributes(FullName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;

		public long Length
		{
			get
			{
				using (var fileStream = Win32.OpenStream(FullName, FileAccess.Read))
				{
					if (fileStream != null)
						return fileStream.Length;
				}

				return 0;
			}
		}

		public bool IsLongPath => true;

		public IDirectoryInfo Directory { get; }

		public bool Exists()
		{
			using (var fileStream = Win32.OpenStream(FullName, FileAccess.Read))
				return fileStream != null;
		}

		public bool Create(string content = null)
		{
			if (Exists())
				return true;
			try
			{
				using (var fs = Win32.CreateStream(FullName, FileAccess.Write))
				{
					if (fs == null)
						throw new DirectoryNotFoundException(string.Format(Resources.IFileInfo_CreateError_DirectoryNotFound, FullName));

					var bytes = new UTF8Encoding(true).GetBytes(content ?? string.Empty);                   
					fs.Write(bytes, 0, bytes.Length);
				}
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

#if NET8_0_OR_GREATER
        [SupportedOSPlatform("windows")] 
#endif
        public FileStream Open(FileMode mode, FileAccess access)
		{
			SafeFileHandle handle = null;

			if (mode == FileMode.Open)
				handle = Win32.OpenHandle(FullName, access);
			else if (mode == FileMode.Create)
				handle = Win32.CreateHandle(FullName, access);
			else if (mode == FileMode.OpenOrCreate)
			{
				handle = Win32.OpenHandle(FullName, access);
				if (handle == null || handle.IsInvalid)
					handle = Win32.CreateHandle(FullName, access);
			}

			return Win32.GetStream(handle, access);
		}

        public IFileInfo CopyTo(string destFileName)
			=> CopyTo(FileInfo.Get(destFileName, false));

        public IFileInfo CopyTo(IFileInfo destFile)
			=> CopyTo(destFile, false);

		public IFileInfo CopyTo(string destFileName, bool overwrite)
			=> CopyTo(FileInfo.Get(destFileName, false), overwrite);

#if NET8_0_OR_GREATER
        [SupportedOSPlatform("windows")] 
#endif
        public IFileInfo CopyTo(IFileInfo destFile, bool overwrite)
		{
			byte[] bytes;

			if (!overwrite && destFile.Exists())
				throw new IOException(string.Format(Resources.IFileInfo_CopyError_FileExists, destFile.FullName));

			using (FileStream fileStream = Win32.OpenStream(FullName, FileAccess.Read))
			{
				if (fileStream == null)
					throw new FileNotFoundException(string.Format(Resources.IFileInfo_CopyError_FileNotFound, FullName), FullName);

				bytes = new byte[fileStream.Length];
                fileStream?.Read(bytes, 0, bytes.Length);
			}
			
			using (var fileStream = destFile.Open(FileMode.Create, FileAccess.Write))
				fileStream?.Write(bytes, 0, bytes.Length);

			return destFile;
		}

#if NET8_0_OR_GREATER
        [SupportedOSPlatform("windows")] 
#endif
        public void Delete()
			=> Win32.DeleteFile(FullName);       
    }

#if NET8_0_OR_GREATER
    [SupportedOSPlatform("windows")] 
#endif
    internal static class Win32
	{
        public const string UNCPrefix = @"\\?\";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CreateDirectory(string lpPathName, IntPtr lpSecurityAttributes);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern SafeFileHandle CreateFile(string lpFileName,
			[MarshalAs(UnmanagedType.U4)] FileAccess fileAccess,
			[MarshalAs(UnmanagedType.U4)] FileShare fileShare,
			IntPtr lpSecurityAttributes,
			[MarshalAs(UnmanagedType.U4)] FileMode creationDisposition,
			[MarshalAs(UnmanagedType.U4)] FileAttributes flagsAndAttributes,
			IntPtr hTemplateFile);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool DeleteFile(string path);

		[DllImport("kernel32", SetLastError = true)]
		internal static extern bool CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetFileTime(IntPtr hFile,
			ref System.Runtime.InteropServices.ComTypes.FILETIME lpCreationTime,
			ref System.Runtime.InteropServices.ComTypes.FILETIME lpLastAccessTime,
			ref System.Runtime.InteropServices.ComTypes.FILETIME lpLastWriteTime);

		[DllImport("kernel32.dll")]
		internal static extern bool SetFileAttributes(string lpFileName, [MarshalAs(UnmanagedType.U4)] FileAttributes dwFileAttributes);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern FileAttributes GetFileAttributes(string lpFileName);

		internal static SafeFileHandle OpenHandle(string path, FileAccess access, FileAttributes attributes = FileAttributes.Normal) 
			=> Win32.CreateFile(path, access,
                access == FileAccess.Read ? FileShare.Read : FileShare.ReadWrite,
                IntPtr.Zero, FileMode.Open, attributes, IntPtr.Zero);
            
        internal static FileStream OpenStream(string path, FileAccess access) 
			=> Win32.GetStream(Win32.OpenHandle(path, access), access);

        internal static SafeFileHandle CreateHandle(string path, FileAccess access, FileAttributes attributes = FileAttributes.Normal)
            => Win32.CreateFile(path, access,
                access == FileAccess.Read ? FileShare.Read : FileShare.ReadWrite,
                IntPtr.Zero, FileMode.Create, attributes, IntPtr.Zero);

        internal static FileStream CreateStream(string path, FileAccess access) 
			=> Win32.GetStream(Win32.CreateHandle(path, access), access);

        internal static FileStream GetStream(SafeFileHandle handle, FileAccess access)
            => (handle != null) && !handle.IsInvalid ? new FileStream(handle, access) : null;
    }
}
