/*
 * Moves files between this machine and a remote server over an SSH connection, using the
 * connection's SCP client for transfers and an ISshCommands object for remote directory,
 * existence, checksum, copy and delete operations. Initialize must run before any other member,
 * because it stores the connection and commands and forwards the SCP client's progress events as
 * this manager's own Uploading and Downloading events. An upload hashes the stream and tries to
 * satisfy the request by copying a server-side cache entry named by that hash. Failing that, it
 * transfers the stream up to three times, optionally checks the remote checksum, and then copies
 * the result into the cache. Downloads confirm the remote path exists, then stream single files or
 * walk directories recursively into local files.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// With the NonShared policy, MEF creates a separate instance for each import, so each instance
	/// keeps its own connection and commands.
	/// </summary>
	[PartCreationPolicy (CreationPolicy.NonShared)]
	[Export (typeof (IMessagingFileManager))]
	public class MessagingFileManager : IMessagingFileManager
	{
		static readonly System.Diagnostics.ITracer tracer = System.Diagnostics.Tracer.Get<MessagingFileManager> ();
		static readonly int maxRetryAttempts = 3; // How many time a file will be transferred before giving up

		/// <summary>
		/// Both fields stay null until Initialize runs, and every transfer method dereferences
		/// them.
		/// </summary>
		SshMessagingConnection connection;
		ISshCommands commands;

		public event EventHandler<UploadProgressStatus> Uploading;
		public event EventHandler<DownloadProgressStatus> Downloading;

		public void Initialize (SshMessagingConnection connection, ISshCommands commands)
		{
			this.connection = connection;
			// Each call to Initialize adds another handler to the SCP client, so calling it twice
			// on the same connection raises each event twice.
			this.connection.ScpClient.Uploading += (sender, args) =>
			{
				Uploading?.Invoke (this, args);
			};
			this.connection.ScpClient.Downloading += (sender, args) => 
			{
				Downloading?.Invoke (this, args);
			};
			this.commands = commands;
		}

		public async Task<bool> UploadFileAsync (string appName, string sessionId, string path, bool useCache = true)
		{
			// The await sits inside the using block, so the local file stays open until the whole
			// upload, including retries and the cache copy, has finished.
			using (var stream = new FileStream (path, FileMode.Open, FileAccess.Read)) {
				return await UploadFileAsync (stream, appName, sessionId, path, useCache).ConfigureAwait (false);
			}
		}

		public async Task<bool> UploadFileAsync (Stream stream, string appName, string sessionId, string path, bool useCache = true)
		{
			var homeDirectory = await this.commands.GetHomeDirectoryAsync ().ConfigureAwait (false);
			// The one path string serves as the local file name and as the relative location under
			// the server build path for this app and session.
			var remotePath = PlatformPath.GetServerBuildPath (homeDirectory, appName, sessionId, path);

			return await this.UploadFileAsync(stream, remotePath, useCache: useCache, logProgress: false).ConfigureAwait (false);
		}

		public Task<bool> UploadFileAsync (Stream source, string targetPath, bool checkIntegrity = false, bool useCache = true, bool logProgress = false, int progressRange = 10)
		{
			// When logProgress is true, progress messages go to the tracer as user information
			// through TracerProgress.
			TracerProgress tracerProgress = logProgress ? new TracerProgress () : null;
			return UploadFileAsync (source, targetPath, checkIntegrity, useCache, tracerProgress, progressRange);
		}

		/// <summary>
		/// Any exception is caught and logged, so callers get false instead of an exception.
		/// </summary>
		public async Task<bool> UploadFileAsync (Stream source, string targetPath, bool checkIntegrity = false, bool useCache = true, IProgress<string> progress = null, int progressRange = 10)
		{
			try {
				var targetFileDirectory = PlatformPath.GetDirectoryNameForUnix(targetPath);
				tracer.Verbose (Resources.MessagingFileManager_Upload_PreparingDirectory, targetFileDirectory);
				await this.commands.CreateDirectoryAsync (targetFileDirectory).ConfigureAwait (false);
				targetPath = PlatformPath.GetPathForUnix(targetPath);
				var uploaded = false;
				// GetFileHash rewinds the stream afterwards, so the source must be seekable. The
				// hash is left empty when neither the integrity check nor the cache needs it.
				string hash  = checkIntegrity || useCache ? GetFileHash (source) : string.Empty;
				// Retry the file transferring if it fails
				if (useCache && await CopyFromCacheAsync (hash, targetPath).ConfigureAwait (false)) {
					return true;
				}

				// The loop stops after the first attempt that succeeds and verifies. After three
				// failures it returns false.
				for (var attempts = 1; attempts <= maxRetryAttempts && !uploaded; attempts++)
				{
					// A failed transfer or checksum check may have consumed the stream, so each
					// retry rewinds it to the start.
					if (attempts > 1)
						source.Seek (0, SeekOrigin.Begin);

					uploaded = await this.UploadFileAsync(source, targetPath, progress, progressRange).ConfigureAwait(false);

					if (uploaded && checkIntegrity)
					{
						// On a mismatch, CheckIntegrityAsync deletes the remote file and returns
						// false, which sends the loop to another attempt.
						uploaded = await this.CheckIntegrityAsync(source, targetPath, hash).ConfigureAwait(false);
					}

					// Add to cache
					if (uploaded && useCache)
					{
						// The result of the cache copy is ignored, so a failed cache write does
						// not change the value this method returns.
						await CopyToCacheAsync (hash, targetPath).ConfigureAwait (false);
					}
				}

				return uploaded;
			}
			catch (Exception ex) {
				tracer.Error (ex, Resources.MessagingFileManager_Upload_Unhandled_Error);
				return false;
			}
		}

		/// <summary>
		/// Throws DirectoryNotFoundException when the remote directory is missing, and creates the
		/// local directory if needed. Files at this level are downloaded first, then each
		/// subdirectory recursively.
		/// </summary>
		public async Task DownloadDirectoryAsync (string serverPath, string localPath)
		{
			var existsRemoteDir = await this.commands.DirectoryExistsAsync (serverPath).ConfigureAwait (false);
			if (!existsRemoteDir) {
				var message = string.Format (Resources.MessagingService_DownloadDirectory_DirectoryNotFound, serverPath);
				throw new DirectoryNotFoundException (message);
			}
				
			var directoryInfo = new DirectoryInfo (localPath);
			if (!directoryInfo.Exists)
				directoryInfo.Create ();
			
			var serverPathFiles = await this.commands.EnumerateFilesAsync (serverPath, recursive: false).ConfigureAwait (false);

			foreach (var serverPathFile in serverPathFiles) {
				var file = PlatformPath.GetFileNameForUnix (serverPathFile);
						
				var filePath = Path.Combine (localPath, file);
				await this.DownloadFileAsync (serverPathFile, filePath).ConfigureAwait (false);
			}

			var directories = await this.commands.EnumerateDirectoriesAsync (serverPath).ConfigureAwait (false);
			foreach (var directory in directories) {
				// For example, "/home/u/build/obj" yields "obj", and a name with no slash is used
				// whole.
				int nameIndex = directory.LastIndexOf ("/");
				string name = nameIndex == -1 ? directory : directory.Substring (nameIndex + 1);
				string path = Path.Combine (localPath, name);
				await this.DownloadDirectoryAsync (directory, path).ConfigureAwait (false);
			}
		}

		public async Task DownloadFileAsync (string serverPath, string localPath)
		{
			// Checking first means a missing remote file throws before File.Create can leave an
			// empty local file behind.
			var existsRemoteFile = await this.commands.FileExistsAsync (serverPath).ConfigureAwait (false);
			if (!existsRemoteFile) {
				var message = string.Format (Resources.MessagingService_DownloadFile_FileNotFound, serverPath);
				throw new FileNotFoundException (message, serverPath);
			}

			using (var stream = File.Create (localPath)) {
				await this.connection.ScpClient.DownloadAsync (serverPath, stream).ConfigureAwait (false);
			}
		}

		public Task DownloadFileAsync (string appName, string sessionId, string path)
		{
			// The same relative path names both the server location and the local destination.
			return DownloadFileAsync (appName, sessionId, path, path);
		}

		public async Task DownloadFileAsync (string appName, string sessionId, string serverPath, string localPath)
		{
			try {
				var homeDirectory = await this.commands.GetHomeDirectoryAsync ().ConfigureAwait (false);
				var remotePath = PlatformPath.GetServerBuildPath (homeDirectory, appName, sessionId, serverPath);

				// The directory is created when it is missing. An existing local file is deleted
				// only when the directory part is blank or already exists.
				var directory = Path.GetDirectoryName (localPath);
				if (!string.IsNullOrWhiteSpace (directory) && !Directory.Exists (directory)) {
					Directory.CreateDirectory (directory);
				}
				else if (File.Exists (localPath)) {
					File.Delete (localPath);
				}

				await this.DownloadFileAsync (remotePath, localPath).ConfigureAwait (false);
			} catch (Exception ex) {
				// Unlike uploads, download errors are logged and then rethrown.
				tracer.Error (ex, Resources.MessagingFileManager_Download_Files_Error, appName);
				throw;
			}
		}

		public async Task DeleteFileAsync (string appName, string sessionId, string path)
		{
			try {
				var homeDirectory = await this.commands.GetHomeDirectoryAsync ().ConfigureAwait (false);
				var remotePath = PlatformPath.GetServerBuildPath (homeDirectory, appName, sessionId, path);

				// A missing remote file is not treated as an error; the method just does nothing.
				if (await this.commands.FileExistsAsync (remotePath).ConfigureAwait (false)) {
					await this.commands.DeleteFileAsync (remotePath).ConfigureAwait (false);
				}
			} catch (Exception ex) {
				tracer.Error (ex, Resources.MessagingFileManager_Delete_File_Error, appName);
				throw;
			}
		}

		public async Task<bool> FileExistsAsync (string appName, string sessionId, string path)
		{
			try {
				var homeDirectory = await this.commands.GetHomeDirectoryAsync ().ConfigureAwait (false);
				var remotePath = PlatformPath.GetServerBuildPath (homeDirectory, appName, sessionId, path);
				return await this.commands.FileExistsAsync (remotePath).ConfigureAwait (false);
			} catch (Exception ex) {
				tracer.Error (ex, Resources.MessagingFileManager_ExistsFile_Error, appName);
				throw;
			}
		}

		/// <summary>
		/// Hashes from the stream's current position to its end, then rewinds to position 0 so the
		/// transfer reads the full content.
		/// </summary>
		private string GetFileHash (Stream source)
		{
			string hash;
			using (var hashAlgorithm = Hash.GetAlgorithm ()) {
				hash = hashAlgorithm.ComputeHashAsString (source);
			}
			source.Seek (0, SeekOrigin.Begin);
			return hash;
		}

		/// <summary>
		/// Copies the server-side cache entry named by the hash to the target path.
		/// TryCopyFileAsync's result tells whether the cache held that content.
		/// </summary>
		private async Task<bool> CopyFromCacheAsync(string fileHash, string targetPath)
		{
			tracer.Verbose (Resources.MessagingFileManager_Upload_Cache_From_Copying, targetPath);
			string sourcePath = await GetCacheItemAsync (fileHash).ConfigureAwait (false);
			bool exists = await this.commands.TryCopyFileAsync (sourcePath, targetPath).ConfigureAwait (false);
			string message = exists
				? string.Format (Resources.MessagingFileManager_Upload_Cache_From_Success, targetPath)
				: string.Format (Resources.MessagingFileManager_Upload_Cache_From_Error, targetPath);
			tracer.Verbose (message);
			return exists;
		}

		private async Task<string> GetCacheItemAsync (string fileHash)
		{
			string homeDirectory = await this.commands.GetHomeDirectoryAsync ().ConfigureAwait (false);
			return GetCacheItem (homeDirectory, fileHash);
		}

		private string GetCacheItem (string serverHomeDirectory, string fileHash)
		{
			// The cache entry path is the cache directory under the server home directory joined
			// with the hash, converted to Unix form.
			return PlatformPath.GetPathForUnix (Path.Combine (MessagingContext.GetXmaCachePath (serverHomeDirectory), fileHash));
		}

		/// <summary>
		/// Returns false and logs on any exception, so the retry loop in the caller decides whether
		/// to try again.
		/// </summary>
		private async Task<bool> UploadFileAsync (Stream source, string targetPath, IProgress<string> progress, int progressRange)
		{
			try {
				tracer.Verbose (Resources.MessagingFileManager_Upload_Copying, targetPath);
				if (progress == null) {
					await this.connection.ScpClient.UploadAsync (source, targetPath).ConfigureAwait (false);
				} else {
					// The logger listens to this manager's Uploading event, which Initialize feeds
					// from the SCP client, and disposing it removes the handler once the transfer
					// finishes.
					using (var uploadProgressLogger = new UploadFileLogger (this, Path.GetFileName (targetPath), progress, progressRange)) {
						await this.connection.ScpClient.UploadAsync (source, targetPath).ConfigureAwait (false);
					}
				}
				tracer.Verbose (Resources.MessagingFileManager_Upload_Success, targetPath);
				return true;
			} catch (Exception ex) {
				tracer.Verbose (Resources.MessagingFileManager_Upload_Error, targetPath);
				tracer.Error (ex, Resources.MessagingFileManager_Upload_Unhandled_Error);
				return false;
			}
		}

		private async Task<bool> CheckIntegrityAsync(Stream source, string targetPath, string fileHash)
		{
			tracer.Verbose (Resources.MessagingFileManager_Upload_VerifyingChecksum, targetPath);
			var checksum = await this.commands.GetFileChecksumAsync (targetPath).ConfigureAwait (false);
			// The comparison ignores letter case, so the same hash in upper or lower case still
			// matches.
			var match = string.Equals (checksum, fileHash, StringComparison.OrdinalIgnoreCase);
			if (!match) {
				tracer.UserWarn (Resources.MessagingFileManager_Upload_Checksum_Error, Path.GetFileName (targetPath));
				source.Seek (0, SeekOrigin.Begin);
				await this.commands.DeleteFileAsync (targetPath).ConfigureAwait (false);
			}

			return match;
		}

		/// <summary>
		/// Creates the cache directory first, then copies the uploaded target file into the cache
		/// under its hash so later uploads of the same content can use CopyFromCacheAsync.
		/// </summary>
		private async Task<bool> CopyToCacheAsync (string fileHash, string targetPath)
		{
			tracer.Verbose (Resources.MessagingFileManager_Upload_Cache_To_Copying, targetPath);
			string cachePath = await GetCacheItemAsync (fileHash).ConfigureAwait (false);
			string directory = PlatformPath.GetDirectoryNameForUnix (cachePath);

			await this.commands.CreateDirectoryAsync (directory).ConfigureAwait (false);
			bool exists = await this.commands.TryCopyFileAsync (targetPath, cachePath).ConfigureAwait (false);

			string message = exists 
				? string.Format (Resources.MessagingFileManager_Upload_Cache_To_Success, targetPath)
				: string.Format (Resources.MessagingFileManager_Upload_Cache_To_Error, targetPath);
			tracer.Verbose (message);
			return exists;
		}

		/// <summary>
		/// Turns Uploading events for one file into IProgress messages at fixed percentage steps
		/// for the length of a single transfer.
		/// </summary>
		private class UploadFileLogger : IDisposable
		{
			static readonly System.Diagnostics.ITracer tracer = System.Diagnostics.Tracer.Get<UploadFileLogger> ();
			readonly string fileName;
			readonly IMessagingFileManager fileManager;

			int lastProgressLogged;
			IProgress<string> progress;
			int progressRange;

			public UploadFileLogger (IMessagingFileManager fileManager, string fileName, IProgress<string> progress, int progressRange)
			{
				this.fileName = fileName;
				this.fileManager = fileManager;
				this.fileManager.Uploading += OnUploading;
				this.progress = progress;
				// A progressRange outside 1 to 100 falls back to 10.
				this.progressRange = progressRange > 0 && progressRange <= 100 ? progressRange : 10;
			}

			public void Dispose ()
			{
				fileManager.Uploading -= OnUploading;
			}

			void OnUploading (object sender, UploadProgressStatus e)
			{
				// Uploading is shared by every transfer on this manager, so events for other file
				// names are ignored.
				if (e.Filename != fileName) {
					return;
				}
					
				int progress = (int)e.Progress;

				// With a range of 10, progress 37 is skipped and 40 is reported once; later events
				// still at 40 are skipped because lastProgressLogged holds 40. Byte counts are
				// shown in whole kilobytes through integer division by 1024, and 100 reports the
				// finished message.
				if (progress != lastProgressLogged && (progress % this.progressRange) == 0) {
					lastProgressLogged = progress;
					if (progress < 100) {
						this.progress.Report (string.Format (Resources.MessagingFileManager_Progress_Uploading, fileName, e.Uploaded / 1024, e.Size / 1024, progress));
					} else {
						this.progress.Report (string.Format (Resources.MessagingFileManager_Progress_Uploaded, fileName));
					}
				}
			}
		}

		/// <summary>
		/// Sends each progress message to the outer class's tracer as user information.
		/// </summary>
		class TracerProgress: IProgress<string>
		{
			public void Report (string value)
			{
				MessagingFileManager.tracer.UserInfo (value);
			}
		}
	}
}
