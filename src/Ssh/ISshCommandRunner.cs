/*
 * Runs commands over SSH.NET: sudo commands through a ShellStream using a SecureString password,
 * bash or plain commands that yield SshCommand results, and stream uploads.
 */
using System.IO;
using System.Security;
using System.Threading.Tasks;

using Renci.SshNet;

namespace Xamarin.Messaging.Ssh
{
	public interface ISshCommandRunner
	{
		ShellStream ExecuteSudoCommand (string commandText, SecureString password);
		Task<SshCommand> ExecuteBashCommandAsync (string commandText, bool logError = true);
		Task<SshCommand> ExecuteCommandAsync (string commandText, bool logError = true);
		Task UploadAsync (Stream source, string path);
	}
}
