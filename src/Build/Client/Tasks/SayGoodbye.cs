/*
 * Opens the session's build connection and computes a signature through the connected client. It
 * writes the signature to SignatureFile, uploads that file, and always disconnects at the end. The
 * signature is a newline-joined directory checksum of AppBundleDir, else of
 * DeviceSpecificOutputPath, else a random GUID. Failures are only logged as warnings, so this task
 * never fails the build.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xamarin.Messaging.Build.Client.Properties;
using Task = Microsoft.Build.Utilities.Task;

namespace Xamarin.Messaging.Build.Client.Tasks
{
	/// <summary>
	///   AfterBuild task that writes a file with files checksum to detect whether compilation failed because
	///   remote build is not up to date.
	/// </summary>
	public class SayGoodbye : Task
	{
		[Required]
		public string SessionId { get; set; }

		[Required]
		public string SignatureFile { get; set; }

		public string AppBundleDir { get; set; }

		public string DeviceSpecificOutputPath { get; set; }

		public override bool Execute()
		{
			IBuildConnection buildConnection = null;
			try
			{
				MessagingBuildContext.SetLogger(Log);
				// Blocking on Result and Wait means a failed connect or save is thrown here and
				// reaches the warning handler.
				buildConnection = BuildConnection.GetAsync(SessionId, BuildEngine4).Result;
				SaveBuildSignatureAsync(buildConnection).Wait();

				return true;
			}
			catch (Exception e)
			{
				Log.LogWarningFromException(e);
				// This returns true on purpose, so a signature failure never fails an otherwise
				// finished build.
				return true;
			}
			finally
			{
				// This is skipped when GetAsync threw, because buildConnection is still null.
				buildConnection?.DisconnectAsync().Wait();
			}
		}

		private async System.Threading.Tasks.Task SaveBuildSignatureAsync(IBuildConnection buildConnection)
		{
			var directory = Path.GetDirectoryName(SignatureFile);
			// The directory is created first so that File.WriteAllText cannot fail on a missing
			// folder.
			if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
			var client = buildConnection.Client;
			var signature = await ComputeSignatureAsync(client).ConfigureAwait(false);
			File.WriteAllText(SignatureFile, signature);
			await client.UploadItemAsync(SignatureFile).ConfigureAwait(false);
		}

		private async Task<string> ComputeSignatureAsync(IBuildClient buildClient)
		{
			string signature;
			// AppBundleDir takes precedence, and DeviceSpecificOutputPath is only used when it is
			// null or empty.
			if (!string.IsNullOrEmpty(AppBundleDir))
			{
				Log.LogMessage(Resources.SayGoodbye_ComputeSignature, AppBundleDir);
				var checksum = await buildClient.GetDirectoryChecksumAsync(AppBundleDir).ConfigureAwait(false);
				// Each checksum entry goes on its own line of the signature text.
				signature = string.Join(Environment.NewLine, checksum);
			}
			else if (!string.IsNullOrEmpty(DeviceSpecificOutputPath))
			{
				Log.LogMessage(Resources.SayGoodbye_ComputeSignature, DeviceSpecificOutputPath);
				var checksum = await buildClient.GetDirectoryChecksumAsync(DeviceSpecificOutputPath).ConfigureAwait(false);
				signature = string.Join(Environment.NewLine, checksum);
			}
			else
			{
				Log.LogMessage(Resources.SayGoodbye_ComputeSignature, "build");
				// With no directory to hash, a fresh GUID makes the signature differ on every run.
				signature = $"build: {Guid.NewGuid()}";
			}

			return signature;
		}
	}
}
