/*
 * Runs commands on the remote host over the connection's SSH client. Plain commands go through
 * exec requests, while sudo commands go through an interactive shell whose stream is handed back
 * to the caller. A command run first makes sure the client is connected, reconnecting under an
 * async lock, then logs failures from the exit status and error text. The sudo path drives the
 * shell by matching prompts with a three-second timeout and uses a marker echoed by sudo to know
 * when authentication is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Security;
using System.Text.RegularExpressions;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Ssh.Exceptions;

using Renci.SshNet;
using Renci.SshNet.Common;

namespace Xamarin.Messaging.Ssh
{
    public class SshCommandRunner : ISshCommandRunner
    {
        static readonly ITracer tracer = Tracer.Get<SshCommandRunner>();
        readonly SshMessagingConnection connection;
        readonly AsyncLock asyncLock = new AsyncLock();

        public SshCommandRunner(SshMessagingConnection connection)
        {
            this.connection = connection;
        }

        public ShellStream ExecuteSudoCommand(string commandText, SecureString password)
        {
            var terminalMode = new Dictionary<TerminalModes, uint>() { { TerminalModes.ECHO, 53 } };
            var shell = connection.SshClient.CreateShellStream("xmaTerminal", 80, 24, 800, 600, 1024, terminalMode);

            // Wait for the command prompt
            var expectTimeout = TimeSpan.FromSeconds(3);
            var promptRegex = new Regex(@"[$%~>]", RegexOptions.Singleline);
            shell.ExpectOrFail(promptRegex, expectTimeout);

            // Write the sudo command and flush the stream
            var sudoCommand =
                "sudo echo xma-handshake; " + 
                "read -n 1; " +
                commandText;
            // The echo of xma-handshake shows that sudo succeeded, and read -n 1 holds back the
            // real command until the handshake writes one character.
            shell.WriteLine(sudoCommand);

            // Wait for password or command to run
            var passwordRegex = new Regex("Password:|password:", RegexOptions.Singleline);
            var passwordPromptResult = shell.Expect(passwordRegex, expectTimeout);
            // No password prompt within the timeout means sudo did not ask, so the run goes
            // straight to the handshake.
            if (passwordPromptResult == null)
            {
                PerformSudoCommandHandshake(shell, expectTimeout);
                return shell;
            }

            // Send the password
            shell.WriteLine(password.ToUnsecureString());

            // Ensure a valid root password was provided
            var passwordAcceptedResult = shell.Expect(passwordRegex, expectTimeout);
            // A second password prompt means the password was rejected; no prompt means it was
            // accepted.
            if (passwordAcceptedResult == null)
            {
                PerformSudoCommandHandshake(shell, expectTimeout);
                return shell;
            }

            shell.Dispose();
            throw new SshRootAuthenticationException();
        }

        public Task<SshCommand> ExecuteBashCommandAsync(string commandText, bool logError = true)
        {
            // Each single quote is closed, escaped and reopened so the text stays one bash
            // argument: it's becomes 'it'\''s'.
            return ExecuteCommandAsync("/bin/bash -c '" + commandText.Replace("'", "'\\''") + "'", logError);
        }

        public async Task<SshCommand> ExecuteCommandAsync(string commandText, bool logError = true)
        {
            try {
                await ValidateConnectionAsync().ConfigureAwait(false);
                tracer.Verbose(Properties.Resources.SshCommandRunner_Executing_Message, commandText);

                var command = connection.SshClient.CreateCommand(commandText);

                try {
                    // An execution error is logged and the command is still returned, so callers
                    // read ExitStatus and Error instead of catching; the finally block logs any
                    // unsuccessful run either way.
                    await Task.Factory.FromAsync(
                        (callback, state) => command.BeginExecute(callback),
                        (result) => command.EndExecute(result),
					    null).ConfigureAwait (false);
                    return command;
                } catch (Exception e) {
                    tracer.Warn(e, Properties.Resources.SshCommandRunner_Executing_Error, commandText);
                    return command;
                } finally {
                    AnalyzeCommand(command, commandText, logError);
                }
            } catch (Exception e) {
                // Errors already of the messaging type pass through unchanged; anything else,
                // including a failure in AnalyzeCommand, is wrapped with the connect error
                // message.
                if (e is MessagingException) {
                    throw;
                }

                throw new MessagingException(Properties.Resources.SshCommandRunner_Connect_Error, e);
            }
        }

		public Task UploadAsync (Stream source, string path)
		{
            return connection.ScpClient.UploadAsync (source, path);
		}

        void PerformSudoCommandHandshake(ShellStream shell, TimeSpan expectTimeout)
        {
            var handshakeRegex = new Regex("xma-handshake", RegexOptions.Singleline);
            var handshakeResult = shell.Expect(handshakeRegex, expectTimeout);
            // Not seeing the marker within the timeout ends the shell and fails the sudo run.
            if (handshakeResult == null)
            {
                shell.Dispose();
                throw new SshCommandException(Properties.Resources.SshCommandRunner_SudoHandshake_Error);
            }

            // Releases the read -n 1 waiting in the remote shell so that commandText starts.
            shell.WriteLine("x");
        }

        async Task ValidateConnectionAsync()
        {
            if (connection == null || connection.SshClient == null) {
                throw new MessagingException(Properties.Resources.SshCommandRunner_Connect_Error);
            }

            try {
                if (!connection.SshClient.IsConnected) {
                    // The state is checked again inside the lock so that concurrent callers who
                    // all saw a disconnected client connect only once.
                    using (await asyncLock.LockAsync().ConfigureAwait(false)) {
                        if (!connection.SshClient.IsConnected) {
                            connection.SshClient.Connect();
                        }
                    }
                }
            } catch (Exception e) {
                throw new MessagingException(Properties.Resources.SshCommandRunner_Connect_Error, e);
            }
        }

        void AnalyzeCommand (SshCommand command, string commandText, bool logError)
		{
			// Nothing is logged on success or when the caller passed logError as false.
			if (!command.Succeeded () && logError) {
				tracer.Warn (Properties.Resources.SshCommandRunner_Failed, commandText, command.ExitStatus);
				if (!string.IsNullOrEmpty (command.Error)) {
					tracer.Warn (command.Error);
				}
			}
		 }
    }
}
