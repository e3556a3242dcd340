namespace Renci.SshNet
{
	using System;
	using System.Text.RegularExpressions;
	using Renci.SshNet.Common;
	using Xamarin.Messaging.Ssh.Exceptions;
	using Xamarin.Messaging.Ssh.Properties;

	/// <summary>
	/// Helpers that turn SSH.NET command and shell results into this library's exceptions.
	/// </summary>
	static class SshCommandExtensions
	{
		const int UserMustBeLoggedInErrorCode = 112;

		/// <summary>
		/// Only exit status 0 counts as success.
		/// </summary>
		internal static bool Succeeded (this SshCommand command) => command.ExitStatus == 0;

		internal static void ThrowIfError (this SshCommand command)
		{
			if (command.Succeeded ())
				return;

			// Exit status 112 gets its own exception type so callers can tell it apart from other
			// failures. ErrorCode keeps the raw status in both cases.
			if (command.ExitStatus == UserMustBeLoggedInErrorCode)
				throw new UserNotLoggedInException (Resources.SshCommandExtensions_UserNotLoggedInError) { ErrorCode = command.ExitStatus };

			// When the command wrote nothing to its error output, this falls back to a generic
			// message that includes the exit status.
			var error = string.IsNullOrEmpty (command.Error) ? string.Format (Resources.SshCommandExtensions_DefaultError, command.ExitStatus) : command.Error;

			throw new SshCommandException (error) { ErrorCode = command.ExitStatus };
		}

		/// <summary>
		/// Specify the shell prompt expected in terminal (ShellStream).
		/// The shell prompt is replaced after execution of commands that specify a different user or impersonate another user. E.g. "su username"
		/// </summary>
		/// <param name="shell">
		/// <see cref="ShellStream"/> object from the <see cref="SshClient.CreateShellStream(string, uint, uint, uint, uint, int, System.Collections.Generic.IDictionary{Renci.SshNet.Common.TerminalModes, uint})"/> method.
		/// </param>
		/// <param name="regex">
		/// <see cref="Regex"/> contaning the prompt string.
		/// </param>
		/// <returns> 
		/// A <see cref="string"/> containg the input.
		/// </returns>
		internal static string ExpectOrFail (this ShellStream shell, Regex regex) => shell.ExpectOrFail (regex, TimeSpan.FromSeconds (5));

		/// <summary>
		/// Specify the shell prompt expected in terminal (ShellStream).
		/// The shell prompt is replaced after execution of commands that specify a different user or impersonate another user. E.g. "su username"
		/// </summary>
		/// <param name="shell">
		/// <see cref="ShellStream"/> object from the <see cref="SshClient.CreateShellStream(string, uint, uint, uint, uint, int, System.Collections.Generic.IDictionary{Renci.SshNet.Common.TerminalModes, uint})"/> method.
		/// </param>
		/// <param name="regex">
		/// <see cref="Regex"/> contaning the prompt string.
		/// </param>
		/// <param name="timeout">
		/// Specify a timeout to wait for a match.
		/// </param>
		/// <returns> 
		/// A <see cref="string"/> containg the input.
		/// </returns>
		internal static string ExpectOrFail (this ShellStream shell, Regex regex, TimeSpan timeout)
		{
			// Expect returns null when nothing matches the pattern within the timeout.
			var result = shell.Expect (regex, timeout);

			if (result == null) {

				// The shell is disposed before throwing, so callers cannot reuse it after a
				// timeout and must create a new one.
				shell.Dispose ();

				throw new TimeoutException (string.Format (Resources.SshCommandExtensions_ShellStreamError, regex.ToString ()));
			}

			return result;
		}

		/// <summary>
		/// This matches on message text, so it depends on the server's "Permission denied ("
		/// wording.
		/// </summary>
		internal static bool IsPermissionDeniedError (this SshAuthenticationException authenticationEx) => authenticationEx.Message.Contains ("Permission denied (");
	}
}
