using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Build.Framework;
using Xamarin.Messaging.Build.Contracts;
using Tracer = System.Diagnostics.Tracer;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Ssh;

namespace Xamarin.Messaging.Build.Client
{
	/// <summary>
	/// Contains the core functionality used to communicate with the XMA Sever.
	/// </summary>
	public class BuildClient : IBuildClient
	{
		static readonly System.Diagnostics.ITracer tracer = Tracer.Get<BuildClient> ();

		readonly IBuildConnection connection;
		/// <summary>
		/// The various file size related configurations.
		/// </summary>
		readonly int tcpFileSizeLimit;
		readonly int maxOperationRetries;
		readonly int operationTimeout;
		readonly bool tcpCopyEnabled;

		/// <summary>
		/// Gets a value for the name of the application the build client
		/// is associated with on the server.
		/// </summary>
		/// <value>The name of the application.</value>
		public string AppName { get; private set; }

		public bool IsConnected => connection.IsConnected;

		/// <summary>
		/// Message client that can be used to communicate to XMA Server via messages.
		/// </summary>
		public IMessagingService MessagingService { get; }

		/// <summary>
		/// Initializes the specified <see cref="BuildClient"/>.
		/// </summary>
		/// <param name="connection">Connection to the server.</param>
		/// <param name="messagingService">Messaging service used to talk to the server.</param>
		public BuildClient (
			IBuildConnection connection,
			IMessagingService messagingService)
		{
			this.connection = connection;
			// A missing, unparsable, zero or negative limit disables TCP copy, so every transfer
			// goes through the file manager.
			tcpFileSizeLimit = GetFileSizeLimitForTcp ();
			maxOperationRetries = GetMaxOperationRetries ();
			operationTimeout = GetOperationTimeout ();
			tcpCopyEnabled = tcpFileSizeLimit > 0;

			MessagingService = messagingService;
			MessagingService.FileManager.Uploading += OnUploading;
		}

		/// <summary>
		/// Associates an app with the session.
		/// </summary>
		/// <param name="appName">App name.</param>
		public void AssociateApp (string appName)
		{
			tracer.Verbose (
				Properties.Resources.BuildClient_AssociateApp,
				appName,
				connection.SessionId);

			// Every server request below sends AppName, so it stays null until this is called.
			AppName = appName;
		}

		/// <summary>
		/// Executes the task.
		/// </summary>
		/// <returns>An awaitable result value.</returns>
		/// <param name="task">Name of the task.</param>
		/// <param name="inputs">Input parameters.</param>
		public async Task<ExecuteTaskResult> ExecuteTaskAsync (string task, string inputs)
		{
			tracer.Verbose (Properties.Resources.BuildClient_ExecutingRemoteTask, AppName, task);

			var msg = new ExecuteTaskMessage {
				SessionId = connection.SessionId,
				AppName = AppName,
				Inputs = inputs,
				TaskName = task
			};

			var result = await RunMessagingAsync<ExecuteTaskMessage, ExecuteTaskResult> (msg)
				.ConfigureAwait (false);

			return result;
		}

		/// <summary>
		/// Gets the items that should be copied to the server.
		/// </summary>
		/// <returns>The items to copy.</returns>
		/// <param name="items">Task items.</param>
		/// <param name="getSourcePath">Delegate for getting the source path from the task item.</param>
		/// <param name="getTargetPath">Delegate for getting the target path from the task item.</param>
		public async Task<IEnumerable<string>> GetItemsToCopyAsync (
			IEnumerable<ITaskItem> items,
			Func<ITaskItem, string> getSourcePath,
			Func<ITaskItem, string> getTargetPath)
		{
			tracer.Verbose (Properties.Resources.BuildClient_GetItemsToCopy_Start, AppName);

			var msgItems = new List<TaskItemInfo> ();

			// One hasher instance is reused for every item and disposed after the loop.
			using (var hasher = Hash.GetAlgorithm ()){
				foreach (var item in items) {
					var sourcePath = getSourcePath (item);

					// Source files that do not exist are skipped, so the server is never asked
					// about them.
					if (File.Exists (sourcePath)) {
						using (var stream = File.OpenRead (sourcePath)) {
							var targetPath = getTargetPath (item);
							// The first item for a target path wins; later items mapping to the
							// same target are neither hashed nor sent.
							if (!msgItems.Any (x => x.ItemSpec == targetPath))
								msgItems.Add (new TaskItemInfo {
									ItemSpec = targetPath,
									Hash = hasher.ComputeHashAsString (stream)
								});
						}
					}
				}
			}

			var response = await RunMessagingAsync<CompareItemsMessage, CompareItemsResult> (
				new CompareItemsMessage {
					AppName = AppName,
					SessionId = connection.SessionId,
					Items = msgItems
				},
				operationTimeout
			).ConfigureAwait (false);

			// A null response is treated as nothing to copy.
			var files = response?.MissingFiles ?? Enumerable.Empty<string> ();
			if (files.Any ())
				tracer.Verbose (Properties.Resources.BuildClient_GetItemsToCopy_HasItems, AppName, string.Join (", ", files));
			else
				tracer.Verbose (Properties.Resources.BuildClient_GetItemsToCopy_NoItems, AppName);

			return files;
		}

		/// <summary>
		/// Copies an item to from the client to the server.
		/// </summary>
		/// <returns>The asynchronous.</returns>
		/// <param name="path">Path.</param>
		public Task UploadItemAsync (string path) => UploadItemAsync (path, path);

		/// <summary>
		/// Copies an item to from the client to the server.
		/// </summary>
		/// <returns>The asynchronous.</returns>
		/// <param name="sourcePath">Source path.</param>
		/// <param name="targetPath">Target path.</param>
		public async Task UploadItemAsync (string sourcePath, string targetPath)
		{
			var length = FileInfo.Get (sourcePath).Length;

			// The comparison is strict: with a limit of 1048576 bytes, a file of exactly that size
			// goes through the file manager. The TCP path reads the whole file into memory.
			if (tcpCopyEnabled && length < tcpFileSizeLimit) {
				tracer.Verbose (Properties.Resources.BuildClient_Uploading_Tcp, sourcePath, targetPath, AppName);

				//Run as a messaging operation
				await RunMessagingAsync (
					new CopyItemMessage {
						AppName = AppName,
						SessionId = connection.SessionId,
						ItemSpec = targetPath,
						Content = File.ReadAllBytes (sourcePath)
					},
					operationTimeout
				).ConfigureAwait (false);
			} else {
				tracer.Verbose (Properties.Resources.BuildClient_Uploading_Scp, sourcePath, targetPath, AppName);

				//Run as a file manager operation
				using (var stream = new FileStream (sourcePath, FileMode.Open, FileAccess.Read))
				{
                    // The stream stays open until the upload task completes, because the using
                    // block awaits it.
                    await RunFileManagerAsync(fileManager => fileManager.UploadFileAsync(stream, AppName, connection.SessionId, targetPath, connection.GenerateCache)).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Copies an item to from the client to the server and makes it executable on Unix servers using "chmod +x {path}".
		/// </summary>
		/// <returns>The asynchronous.</returns>
		/// <param name="path">Path.</param>
		public async Task UploadUnixExecutableAsync (string path)
		{
			await UploadItemAsync (path).ConfigureAwait (false);
			var homeDir = await MessagingService.Ssh.Commands.GetHomeDirectoryAsync ().ConfigureAwait (false);
			string serverPath = PlatformPath.GetServerBuildPath (homeDir, AppName, connection.SessionId, path);
			// Wraps the path in single quotes for the shell and turns each embedded quote into
			// '\'' so it stays one argument; a'b becomes 'a'\''b'.
			string quotedPath = "'" + serverPath?.Replace ("'", "'\\''") + "'";
			await MessagingService.Ssh.Commands.TryRunCommandAsync ($"chmod +x {quotedPath}").ConfigureAwait (false);
		}

		/// <summary>
		/// Downloads an item from the server to the client.
		/// </summary>
		/// <returns>The asynchronous.</returns>
		/// <param name="sourcePath">Source path.</param>
		/// <param name="targetPath">Target path.</param>
		public async Task DownloadItemAsync (string sourcePath, string targetPath)
		{
			// With TCP copy disabled the server is not asked first. Otherwise it reports whether
			// the file exists and whether its length exceeds the limit, and oversized files fall
			// back to the file manager.
			if (!tcpCopyEnabled) {
				tracer.Verbose (Properties.Resources.BuildClient_Downloading_Scp, sourcePath, targetPath, AppName);

				//Run as a file manager operation
				await RunFileManagerAsync (
					fileManager => fileManager.DownloadFileAsync (
						AppName,
						connection.SessionId,
						sourcePath,
						targetPath
					)
				).ConfigureAwait (false);
			} else {
				tracer.Verbose (Properties.Resources.BuildClient_Downloading_Tcp, sourcePath, targetPath, AppName);

				var response = await RunMessagingAsync<GetItemMessage, GetItemResult> (
					new GetItemMessage {
						AppName = AppName,
						SessionId = connection.SessionId,
						ItemSpec = sourcePath,
						LimitLength = tcpFileSizeLimit
					},
					operationTimeout
				).ConfigureAwait (false);

				// A file missing on the server is not an error here; the local target is left
				// untouched.
				if (response.FileExists) {
					if (response.FileLengthExceedsLimit) {
						//Run as a file manager operation
						tracer.Verbose (Properties.Resources.BuildClient_Downloading_TcpSizeExceeded, tcpFileSizeLimit);
						tracer.Verbose (Properties.Resources.BuildClient_Downloading_Scp, sourcePath, targetPath, AppName);

						await RunFileManagerAsync (
							fileManager => fileManager.DownloadFileAsync (
								AppName,
								connection.SessionId,
								sourcePath,
								targetPath
							)
						).ConfigureAwait (false);
					} else {
						// The directory is created only when the target file did not already
						// exist, since an existing file implies that its directory exists.
						if (File.Exists (targetPath))
							File.Delete (targetPath);
						else if (!Directory.Exists (Path.GetDirectoryName (targetPath)))
							Directory.CreateDirectory (Path.GetDirectoryName (targetPath));

						using (var stream = File.Create (targetPath))
						using (var content = new MemoryStream(response.Content))
							content.CopyTo (stream);
					}
				}
			}
		}

		/// <summary>
		/// Deletes a directory on the server within the build folder for the application.
		/// </summary>
		/// <returns>The directory asynchronous.</returns>
		/// <param name="path">Path relative to the build folder.</param>
		public async Task DeleteDirectoryAsync (string path)
		{
			tracer.Verbose (Properties.Resources.BuildClient_DeleteDirectory, path, AppName);

			await RunSshAsync (
				ssh => ssh.DeleteDirectoryAsync (
					AppName,
					connection.SessionId,
					path
				)
			).ConfigureAwait (false);
		}

		/// <summary>
		/// Deletes a file on the server within the build folder for the application.
		/// </summary>
		/// <returns>The file asynchronous.</returns>
		/// <param name="path">Path relative to the build folder.</param>
		public async Task DeleteFileAsync (string path)
		{
			tracer.Verbose (Properties.Resources.BuildClient_DeleteFile, path, AppName);

			await RunSshAsync (
				ssh => ssh.DeleteFileAsync (
					AppName,
					connection.SessionId,
					path
				)
			).ConfigureAwait (false);
		}

		/// <summary>
		/// Gets the directory checksums from the server build folder.
		/// </summary>
		/// <returns>The directory checksum.</returns>
		/// <param name="path">Path relative to the build folder.</param>
		public async Task<IEnumerable<string>> GetDirectoryChecksumAsync (string path)
		{
			tracer.Verbose (Properties.Resources.BuildClient_GetChecksum, path, AppName);

			return await RunSshAsync (
				ssh => ssh.GetDirectoryChecksumAsync (
					AppName,
					connection.SessionId,
					path
				)
			).ConfigureAwait (false);
		}

		/// <summary>
		/// Gets the checksum for a file from the server build folder.
		/// </summary>
		/// <returns>The file checksum.</returns>
		/// <param name="path">Path relative to the build folder.</param>
		public async Task<string> GetFileChecksumAsync (string path)
		{
			tracer.Verbose (Properties.Resources.BuildClient_GetChecksum, path, AppName, connection.SessionId);

			return await RunSshAsync (
				ssh => ssh.GetFileChecksumAsync (
					AppName,
					connection.SessionId,
					path
				)
			).ConfigureAwait (false);
		}

		/// <summary>
		/// Returns true if file exist on the server at a path relative to the build folder.
		/// Path must be given using a server or cross-platform (applying posix semantics).
		/// </summary>
		/// <returns>The exists.</returns>
		/// <param name="path">Path where the file is on a server or server crossplatform.</param>
		public async Task<bool> FileExistsAsync (string path)
		{
			tracer.Verbose (Properties.Resources.BuildClient_FileExist, path, AppName);

			return await RunFileManagerAsync (
				fileManager => fileManager.FileExistsAsync (
					AppName,
					connection.SessionId,
					path
				)
			).ConfigureAwait (false);
		}

		/// <summary>
		/// Throws an exception if the build process has been cancelled.
		/// </summary>
		/// <exception cref="System.OperationCanceledException">Thrown if the build has been cancelled.</exception>
		public void ThrowIfCancelled ()
		{
			if (connection.IsCancelled)
				throw new OperationCanceledException ();
		}

		/// <summary>
		/// Sends a message without an expected result but with connection and error handling.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="message">Message to send.</param>
		/// <param name="timeoutSecs">How long to wait for each attempt of this message before raising a TimeoutException</param>
		/// <typeparam name="TMessage">Type of the message.</typeparam>
		public Task RunMessagingAsync<TMessage> (TMessage message, int timeoutSecs = 0) where TMessage : class =>
			RunMessagingAsync<TMessage, object> (message, timeoutSecs, 1);

		/// <summary>
		/// Sends a message with connection and error handling, and returns a result
		/// </summary>
		/// <returns>The result</returns>
		/// <param name="message">Message to send</param>
		/// <param name="attempts">Number of retries after the initial attempt</param>
		/// <param name="timeoutSecs">How long to wait for each attempt of this message before raising a TimeoutException</param>
		/// <typeparam name="TMessage">Message type</typeparam>
		/// <typeparam name="TResult">Result type</typeparam>
		public async Task<TResult> RunMessagingAsync<TMessage, TResult> (TMessage message, int timeoutSecs = -1, int attempts = 1)
			where TMessage : class
			where TResult : class
		{
			// Checked before every attempt, because retries re-enter this method.
			ThrowIfCancelled ();

			try {
				var response = await MessagingService.MessagingClient
					.PostAsync<TMessage, TResult> (message, connection.CancellationToken, false, timeoutSecs)
					.ConfigureAwait (false);

				return response;
			} catch (Exception ex) {
				// Capturing keeps the original stack trace when the exception is rethrown after
				// the retry decision.
				var exceptionInfo = ExceptionDispatchInfo.Capture (ex);

				var result = await HandleExceptionAsync (
					exceptionInfo,
					() => RunMessagingAsync<TMessage, TResult> (message, timeoutSecs, attempts + 1),
					attempts
				).ConfigureAwait (false);

				return result;
			}
		}

		/// <summary>
		/// Sends a file manager operation with connection and error handling.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="fileManagerDelegate">Task to use the file manager property of the method's argument.</param>
		/// <param name="attempts">Number of retries after the initial attempt</param>
		public async Task RunFileManagerAsync (
			Func<IMessagingFileManager, Task> fileManagerDelegate, int attempts = 1)
		{
			ThrowIfCancelled ();

			try {
				await fileManagerDelegate (MessagingService.FileManager).ConfigureAwait (false);
			} catch (Exception ex) {
				var exceptionInfo = ExceptionDispatchInfo.Capture (ex);

				await HandleExceptionAsync (
					exceptionInfo,
					() => RunFileManagerAsync (fileManagerDelegate, attempts + 1),
					attempts
				).ConfigureAwait (false);
			}
		}

		/// <summary>
		/// Sends a file manager operation with connection and error handling.
		/// Also returns a result
		/// </summary>
		/// <returns>The result</returns>
		/// <param name="fileManagerDelegate">Task to use the file manager property of the method's argument.</param>
		/// <param name="attempts">Number of retries after the initial attempt</param>
		public async Task<TResult> RunFileManagerAsync<TResult> (
			Func<IMessagingFileManager, Task<TResult>> fileManagerDelegate, int attempts = 1)
		{
			ThrowIfCancelled ();

			try {
				return await fileManagerDelegate (MessagingService.FileManager).ConfigureAwait (false);
			} catch (Exception ex) {
				var exceptionInfo = ExceptionDispatchInfo.Capture (ex);

				var result = await HandleExceptionAsync (
					exceptionInfo,
					() => RunFileManagerAsync<TResult> (fileManagerDelegate, attempts + 1),
					attempts
				).ConfigureAwait (false);

				return result;
			}
		}


		/// <summary>
		/// Sends an SSH operation with connection and error handling.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="sshDelegate">Task to use the SSH property of the method's argument.</param>
		/// <param name="attempts">Number of retries after the initial attempt</param>
		public async Task RunSshAsync (
			Func<ISshService, Task> sshDelegate, int attempts  = 1)
		{
			ThrowIfCancelled ();

			try {
				await sshDelegate (MessagingService.Ssh).ConfigureAwait (false);
			} catch (Exception ex) {
				var exceptionInfo = ExceptionDispatchInfo.Capture (ex);

				await HandleExceptionAsync (
					exceptionInfo,
					() => RunSshAsync (sshDelegate, attempts + 1),
					attempts
				).ConfigureAwait (false);
			}
		}


		/// <summary>
		/// Sends an SSH operation with connection and error handling.
		/// Also returns a result.
		/// </summary>
		/// <returns>The result</returns>
		/// <param name="sshDelegate">Task to use the SSH property of the method's argument.</param>
		/// <param name="attempts">Number of retries after the initial attempt</param>
		public async Task<TResult> RunSshAsync<TResult> (
			Func<ISshService, Task<TResult>> sshDelegate, int attempts = 1)
		{
			ThrowIfCancelled ();

			try {
				return await sshDelegate (MessagingService.Ssh).ConfigureAwait (false);
			} catch (Exception ex) {
				var exceptionInfo = ExceptionDispatchInfo.Capture (ex);

				return await HandleExceptionAsync (
					exceptionInfo,
					() => RunSshAsync<TResult> (sshDelegate, attempts + 1),
					attempts
				).ConfigureAwait (false);
			}
		}

		async Task HandleExceptionAsync (
			ExceptionDispatchInfo exceptionInfo,
			Func<Task> reentrancyDelegate,
			int attempts = 1)
		{
			// Adapts the non-generic retry to the generic one; the true result is only a
			// placeholder.
			await HandleExceptionAsync<bool> (
				exceptionInfo,
				async () => {
					await reentrancyDelegate ().ConfigureAwait (false);
					return true;
				},
				attempts
			);
		}

		async Task<TResult> HandleExceptionAsync<TResult> (
			ExceptionDispatchInfo exceptionInfo,
			Func<Task<TResult>> reentrancyDelegate,
			int attempts = 1)
		{
			ThrowIfCancelled ();

			// attempts counts the try that just failed. With the default limit of 3 an operation
			// runs at most three times, and a limit of 1 or less means no retry.
			if (attempts >= maxOperationRetries) {
				tracer.Verbose (Properties.Resources.BuildClient_CatchException_Retried);
				// Throw never returns, so nothing below runs once the limit is reached.
				exceptionInfo.Throw ();
			}

			// Timeouts are retried straight away, without checking or restoring the connection.
			if (IsTimeout (exceptionInfo))
				return await reentrancyDelegate ().ConfigureAwait (false);

			// Any other failure while still connected is treated as not caused by the connection,
			// so it is rethrown unchanged.
			if (IsConnected) {
				tracer.Verbose (Properties.Resources.BuildClient_CatchException_Connected);
				exceptionInfo.Throw ();
			}

			tracer.Verbose (Properties.Resources.BuildClient_CatchException_ReConnect);
			// Only a dropped connection triggers a reconnect. If that fails, the original
			// exception becomes the inner exception of a MessagingException.
			var connected = await connection.ReConnectAsync ().ConfigureAwait (false);

			if (!connected)
				throw new MessagingException (Properties.Resources.BuildClient_CatchException_RetryFailed, exceptionInfo.SourceException);

			return await reentrancyDelegate ().ConfigureAwait (false);
		}

		bool IsTimeout (ExceptionDispatchInfo exceptionInfo)
		{
			// Only a direct TimeoutException, or one directly inside a MessagingException, counts;
			// deeper nesting is not recognised.
			if (exceptionInfo.SourceException is System.TimeoutException)
				return true;

			//Messaging exceptions may wrap timeout errors
			var mex = exceptionInfo.SourceException as MessagingException;
			if (mex != null && mex.InnerException is System.TimeoutException)
				return true;

			return false;
		}

		int GetFileSizeLimitForTcp ()
		{
			// Read from the user-level environment rather than the current process block, so
			// setting it only in the build's own process has no effect.
			if (!int.TryParse (Environment.GetEnvironmentVariable ("XMA_BUILD_TCP_FILE_SIZE_LIMIT_BYTES", EnvironmentVariableTarget.User), out var limitBytes))
				limitBytes = 0;
			return limitBytes;
		}

		int GetMaxOperationRetries ()
		{
			// Defaults to 3 total tries per operation when absent or unparsable.
			if (!int.TryParse (Environment.GetEnvironmentVariable ("XMA_BUILD_MAX_OPERATION_RETRIES", EnvironmentVariableTarget.User), out var maxOperationRetries))
				maxOperationRetries = 3;
			return maxOperationRetries;
		}

		int GetOperationTimeout ()
		{
			// Defaults to 60 seconds per attempt when absent or unparsable.
			if (!int.TryParse (Environment.GetEnvironmentVariable ("XMA_BUILD_OPERATION_TIMEOUT_SECS", EnvironmentVariableTarget.User), out var operationTimeoutSecs))
				operationTimeoutSecs = 60;
			return operationTimeoutSecs;
		}

		void OnUploading (object sender, UploadProgressStatus e)
		{
			var message = $"{Properties.Resources.BuildClient_Uploading_Progress} '{e.Filename}' ({e.Uploaded/1024}/{e.Size/1024} KB) {e.Progress:F2}%...";

			// Progress is truncated before the check, so anything from 25.0 to 25.99 logs at Info,
			// as do the bands at 0, 50, 75 and 100; everything else logs at Verbose.
			if (((int)e.Progress) % 25 == 0)
				tracer.Info (message);
			else
				tracer.Verbose (message);
		}
	}
}
