/*
 * Pairs a session id with a remote output file, whose contents are read with cat through the SSH
 * command runner.
 */
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	public class LaunchCtlProcessInformation
	{
		readonly string outputFileName;
		readonly ISshCommands commands;

		public LaunchCtlProcessInformation(string sessionId, string outputFileName, ISshCommands commands)
		{
			this.outputFileName = outputFileName;
			this.commands = commands;
			this.SessionId = sessionId;
		}

		public string SessionId { get; }

		/// <summary>
		/// Each single quote becomes '\'' so that the path stays a single quoted shell argument.
		/// </summary>
		public Task<string> GetOutputAsync() => commands.RunCommandAsync($"cat '{outputFileName?.Replace("'", "'\\''")}'", true);
	}
}
