using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// Server paths for the appName/sessionId forms are relative to that app's directory. The other
	/// forms take server paths directly. useCache defaults to true on every upload, so an upload
	/// may stop at a cached copy. The two Stream/targetPath overloads share their first four
	/// parameters and defaults. A call such as UploadFileAsync(stream, path) or
	/// UploadFileAsync(stream, path, true) matches both equally and does not compile. Callers must
	/// pass the fifth argument, either a bool logProgress or an IProgress&lt;string&gt;, or name
	/// it. Passing null selects the IProgress form, because null does not convert to bool.
	/// progressRange defaults to 10.
	/// </summary>
	public interface IMessagingFileManager
	{
		/// <summary>
		/// Carries UploadProgressStatus for uploads. The logProgress and IProgress overloads are
		/// the per-call ways to ask for progress.
		/// </summary>
		event EventHandler<UploadProgressStatus> Uploading;
		/// <summary>
		/// Carries DownloadProgressStatus for the download methods below.
		/// </summary>
		event EventHandler<DownloadProgressStatus> Downloading;

		/// <summary>
		/// Supplies the SSH connection and command runner that the manager's transfers and file
		/// checks work through.
		/// </summary>
		void Initialize (SshMessagingConnection connection, ISshCommands commands);

		/// <summary>
		/// Upload a file using the SSH File Transfer Protocol.
		/// </summary>
		/// <param name="appName">App name.</param>
		/// <param name="sessionId">Session identifier.</param>
		/// <param name="targetPath">Target path is relative the app's directory configured on the server.</param>
		/// <param name="useCache">If set to <c>true</c>, check if there is an existing file in the application cache and return.</param>
		Task<bool> UploadFileAsync (string appName, string sessionId, string targetPath, bool useCache = true);

		/// <summary>
		/// Upload a file using the SSH File Transfer Protocol.
		/// </summary>
		/// <param name="source">File to be uploaded.</param>
		/// <param name="appName">App name.</param>
		/// <param name="sessionId">Session identifier.</param>
		/// <param name="targetPath">Target path is relative the app's directory configured on the server.</param>
		/// <param name="useCache">If set to <c>true</c>, check if there is an existing file in the application cache and return.</param>
		Task<bool> UploadFileAsync (Stream source, string appName, string sessionId, string targetPath, bool useCache = true);

		/// <summary>
		/// Upload a file using the SSH File Transfer Protocol.
		/// </summary>
		/// <param name="source">File to be uploaded.</param>
		/// <param name="targetPath">Target path is relative the app's directory configured on the server.</param>
		/// <param name="checkIntegrity"><c>true</c> check that the source and destination files are equal after upload.</param>
		/// <param name="useCache">If set to <c>true</c>, check if there is an existing file in the application cache and return.</param>
		/// <param name="logProgress">If set to <c>true</c>, progress is sent with UploadingLogger.</param>
		/// <param name="progressRange">Result value when logProgress is used, see <see cref="UploadProgressStatus.To"/></param>
		Task<bool> UploadFileAsync (Stream source, string targetPath, bool checkIntegrity = false, bool useCache = true, bool logProgress = false, int progressRange = 10);

		/// <summary>
		/// Upload a file using the SSH File Transfer Protocol.
		/// </summary>
		/// <param name="source">File to be uploaded.</param>
		/// <param name="targetPath">Target path is relative the app's directory configured on the server.</param>
		/// <param name="checkIntegrity"><c>true</c> check that the source and destination files are equal after upload.</param>
		/// <param name="useCache">If set to <c>true</c>, check if there is an existing file in the application cache and return.</param>
		/// <param name="progress">If set to non-null, progress is reported using the <see cref="IProgress{T}"/> interface.</param>
		/// <param name="progressRange">Result value when logProgress is used, see <see cref="UploadProgressStatus.To"/></param>
		Task<bool> UploadFileAsync (Stream source, string targetPath, bool checkIntegrity = false, bool useCache = true, IProgress<string> progress = null, int progressRange = 10);

		/// <summary>
		/// Downloads the entire directory
		/// </summary>
		/// <returns>The download directory async.</returns>
		/// <param name="serverPath">Server path, the directory to be downloaded from the server.</param>
		/// <param name="localPath">Local path, where to save the content of the directory locally.</param>
		Task DownloadDirectoryAsync (string serverPath, string localPath);

		/// <summary>
		/// Downloads the file
		/// </summary>
		/// <returns>The file async.</returns>
		/// <param name="serverPath">Server path.</param>
		/// <param name="localPath">Local path.</param>
		Task DownloadFileAsync (string serverPath, string localPath);

		/// <summary>
		/// Download file inside app directory
		/// </summary>
		/// <param name="appName">App name.</param>
		/// <param name="sessionId">Session identifier.</param>
		/// <param name="path">Relative path of the file inside app folder to download.</param>
		Task DownloadFileAsync (string appName, string sessionId, string path);

		/// <summary>
		/// Download file inside app directory and save locally
		/// </summary>
		/// <param name="appName">App name.</param>
		/// <param name="sessionId">Session identifier.</param>
		/// <param name="serverPath">Relative path of the file inside app folder to download.</param>
		/// <param name="localPath">Local path.</param>
		Task DownloadFileAsync (string appName, string sessionId, string serverPath, string localPath);

		/// <summary>
		/// Delete the specified file or directory inside app directory.
		/// </summary>
		/// <returns>The file async.</returns>
		/// <param name="appName">App name.</param>
		/// <param name="sessionId">Session identifier.</param>
		/// <param name="path">Relative path of the file or directory inside server app folder to delete.</param>
		Task DeleteFileAsync (string appName, string sessionId, string path);

		/// <summary>
		/// Check if the specified file exist inside app directory.
		/// </summary>
		/// <returns>The file async.</returns>
		/// <param name="appName">App name.</param>
		/// <param name="sessionId">Session identifier.</param>
		/// <param name="path">Relative path of the file inside server app folder.</param>
		Task<bool> FileExistsAsync (string appName, string sessionId, string path);
	}
}
