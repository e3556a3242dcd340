/*
 * Connects the build to a remote build server for the session. It first computes MacBuildPath and
 * checks the inputs, then connects through SSH with either a password or a key. After connecting
 * it associates AppName with the client and reports whether the client is connected through
 * IsBuildServerAvailable. ContinueOnDisconnected decides each failure path: when set, failures
 * become warnings tagged VSXRunBuildLocally and the task returns true; otherwise they are errors
 * and it returns false. Cancel works through the same session connection used by Execute.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Messaging.Build.Client.Properties;
using Xamarin.Messaging.Build.Contracts;
using Task = Microsoft.Build.Utilities.Task;

namespace Xamarin.Messaging.Build.Client.Tasks
{
	/// <summary>
	///  BeforeBuild task that establishes a connection with the build server and sends over some 
	///  information that the server will be needing.
	/// </summary>
	public class SayHello : Task, ICancelableTask
	{
		[Required]
		public string SessionId { get; set; }

		[Required]
		public string IntermediateDir { get; set; }

		[Required]
		public string AppName { get; set; }

		public string ServerUser { get; set; }

		public string ServerAddress { get; set; }

		public int ServerSshPort { get; set; }

		public int ServerTcpPort { get; set; }

        public string ServerPassword { get; set; }

        public string SSHKey { get; set; }

        public string SSHPassPhrase { get; set; }

        public string MtbsBuildsPath { get; set; }

        public string VisualStudioProcessId { get; set; }

		public bool ContinueOnDisconnected { get; set; }

		public bool GenerateCache { get; set; }

		[Required]
		public string ProjectDirectory { get; set; }

		public string NoWarn { get; set; }

		public string AgentsDirectory { get; set; }

		[Output]
		public bool IsBuildServerAvailable { get; set; }

		[Output]
		public string MacBuildPath { get; set; }

		public void Cancel() => BuildConnection.CancelAsync(SessionId, BuildEngine4).Wait();

		public override bool Execute()
		{
			try
			{
				MessagingBuildContext.SetLogger(Log);
				MessagingBuildContext.SetParentProcess(VisualStudioProcessId);
				// Reset first so that every early return or exception leaves the output reporting
				// no server.
				IsBuildServerAvailable = false;
				Log.LogMessage(Resources.SayHello_InitialInformation, AppName, ServerAddress, ServerSshPort, ServerTcpPort, ServerUser);
				// This is set before validation, so it is filled in even when the task fails. For
				// example, builds path B, app A and session S combine to B/A/S, which is then
				// converted to Unix form.
				MacBuildPath = PlatformPath.GetPathForUnix(Path.Combine(MtbsBuildsPath, AppName, SessionId));

				if (!ValidateInputs()) return false;
				Log.LogMessage(Resources.SayHello_Status_Connecting, ServerAddress);
				var buildingInsideVisualStudio = !string.IsNullOrEmpty(VisualStudioProcessId);
				// A nonzero TCP port only applies when VisualStudioProcessId is set; ConnectAsync
				// passes 0 otherwise.
				if (!buildingInsideVisualStudio && ServerTcpPort != 0) Log.LogWarning(Resources.SayHello_Warnings_ConsoleBuildIgnoreServerPort);

				var connection = BuildConnection.GetAsync(SessionId, BuildEngine4).Result;
				connection.GenerateCache = GenerateCache;
				// A false result means the connection failed. That gives a warning or an error and
				// the ContinueOnDisconnected return value, without touching the client.
				if (!ConnectAsync(connection, buildingInsideVisualStudio).Result)
				{
					if (ContinueOnDisconnected) Log.LogWarning(null, VSXErrorCodes.VSXRunBuildLocally, null, null, 0, 0, 0, 0, Resources.SayHello_Warnings_MacServerNotConnected, ServerAddress, ServerUser, AppName);
					else Log.LogError(Resources.SayHello_Errors_UnableToConnect, ServerAddress, ServerUser);

					return ContinueOnDisconnected;
				}

				var client = connection.Client;
				client.AssociateApp(AppName);
				// The connection can succeed while the client still reports it is not connected,
				// which is treated as a separate failure.
				IsBuildServerAvailable = client.IsConnected;
				if (!IsBuildServerAvailable)
					if (ContinueOnDisconnected) Log.LogWarning(null, VSXErrorCodes.VSXRunBuildLocally, null, null, 0, 0, 0, 0, Resources.SayHello_Warnings_BuildAgentNotConnected, BuildAgentInfo.Instance.DisplayName, AppName);
					else Log.LogError(Resources.SayHello_Errors_UnableStartAgent, BuildAgentInfo.Instance.DisplayName);
				// This returns true either when the client is connected or when local fallback is
				// allowed.
				return ContinueOnDisconnected || IsBuildServerAvailable;
			}
			catch (Exception e)
			{
				// Any exception, including one wrapped by the blocking Result calls, is normalized
				// and then logged as a warning or an error to match ContinueOnDisconnected.
				var exception = e.Normalize();
				if (ContinueOnDisconnected) Log.LogWarningFromException(exception);
				else Log.LogErrorFromException(exception);
				return ContinueOnDisconnected;
			}
		}

		private bool ValidateInputs()
		{
			//Do we have a server to connect?
			if (ProjectDirectory.StartsWith(@"\\"))
			{
				// A project on a network share path starting with \\ is rejected even when
				// ContinueOnDisconnected is set.
				Log.LogError(Resources.SayHello_Errors_UnableToBuildNetworkSharePath, ProjectDirectory);
				return false;
			}
			
			// Both ServerAddress and ServerUser are needed; if either one is empty, the fallback
			// rules below apply.
			if (!string.IsNullOrEmpty(ServerAddress) && !string.IsNullOrEmpty(ServerUser)) return true;

			if (ContinueOnDisconnected)
			{
				// The NoWarn check is a substring match on the code, so any NoWarn text containing
				// it suppresses the warning.
				if (string.IsNullOrEmpty(NoWarn) || !NoWarn.Contains(VSXErrorCodes.VSXRunBuildLocally))
					Log.LogWarning(null, VSXErrorCodes.VSXRunBuildLocally, null, null, 0, 0, 0, 0, Resources.SayHello_Warnings_MacServerDataNotSpecified, AppName);
			}
			else Log.LogError(Resources.SayHello_Errors_MacServerConectionIsRequired);

			// When ContinueOnDisconnected is true, Execute goes on to attempt the connection
			// despite the missing server data.
			return ContinueOnDisconnected;
		}

		private async Task<bool> ConnectAsync(IBuildConnection connection, bool buildingInsideVisualStudio)
		{
			// Outside VisualStudioProcessId builds the port is forced to 0, and the next-to-last
			// argument becomes true.
			var port = buildingInsideVisualStudio ? ServerTcpPort : 0;
			var buildVerbosity = MessagingBuildContext.GetBuildVerbosity() == System.Diagnostics.SourceLevels.Verbose;

			// An empty ServerPassword selects the overload that takes SSHKey and SSHPassPhrase;
			// otherwise the password overload is used.
			if (string.IsNullOrEmpty(ServerPassword))
				return await connection.ConnectAsync(ServerAddress, ServerSshPort, ServerUser, SSHKey, SSHPassPhrase, AgentsDirectory, port, !buildingInsideVisualStudio, buildVerbosity).ConfigureAwait(false);
			else
				return await connection.ConnectAsync(ServerAddress, ServerSshPort, ServerUser, ServerPassword, AgentsDirectory, port, !buildingInsideVisualStudio, buildVerbosity).ConfigureAwait(false);
		}
	}
}
