using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Xamarin.Messaging.Ssh.Exceptions;
using Renci.SshNet;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// The class implements the <see cref="Xamarin.Messaging.Ssh.ISshCommands"/> interface.
    /// </summary>
    public class SshCommands : ISshCommands
    {
        private static readonly ITracer tracer = Tracer.Get<SshCommands> ();
        /// <summary>
        /// Appended to every sudo command line. Reading stops at the first output line equal to it,
        /// and it is the last value the sudo observable emits.
        /// </summary>
        private static readonly string sudoCommandEndFlag = "xma-end";
        private readonly ISshCommandRunner commandRunner;
        /// <summary>
        /// Lookups are cached per instance; empty results are not cached.
        /// </summary>
        private string serverHomeDirectory;
        private string serverMonoDirectory;
        private string serverHashTool;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Xamarin.Messaging.Ssh.SshCommands"/> class.
        /// </summary>
        /// <param name="commandRunner">SSH command runner.</param>
        /// <example>
        /// <code>
        /// // Create connection info.
        /// // Replace 'userName', 'password' and 'xma-host1' with the real user name, password and target host.
        /// var connectionInfo = new SshConnectionInfo ("userName", "password", "xma-host1");
        /// // Create SSH command runner.
        /// var runner = new SshCommandRunner (connectionInfo);
        /// // Create SSH commands.
        /// var commands = new SshCommands (runner);
        /// </code>
        /// </example>
        public SshCommands(ISshCommandRunner commandRunner)
        {
            this.commandRunner = commandRunner;
        }

        /// <summary>
        /// Runs a sudo command.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Use an observable instead of a task to allow clients to extract useful <c>sudo</c> command 
        /// features like prompt when, for example, <c>sudo su -</c> (Bash) is executed. 
        /// This command, when successfully executed, opens a new <c>sudo</c> Bash while still executing, 
        /// so obtaining the output of that command is troublesome if using a standard SSH command. 
        /// The SSH.NET library provides the ShellStream class for this use case, that allows reading and writing to
        /// the I/O streams, but the library documentation is weak in terms of how to do this correctly.
        /// One of the problems is that the stream buffer contains all the Bash command output so it is important to take
        /// this into account when reading or writing operations are performed. To differentiate between the output of a previous
        /// read/write operations and subsequent read operations, a special string is usually added at the end of the commands sent
        /// to the I/O stream. Later, that string is used to mark where the command output terminates. The important thing to take
        /// into account here is that if the commands sent to the I/O stream also contain non sudo commands, the sudo password
        /// prompt does not show up which means that sudo commands run without a password prompt.
        /// One workaround for this problem is to additionally include a not very significant sudo program other than true, 
        /// but I find this a bit handcrafted.
        /// The prompt password problem needs to be considered in the Xamarin Boot unit tests in order to verify command execution.
        /// Another thing to take into account is that this library also expects that an initial Bash prompt shows up before inputting commands, 
        /// so we send a dummy command. One of the problems I see here is that the library hides such an unexpected behaviour. 
        /// If the expectation is that all the commands go first through a dummy no-operation Bash command
        /// to clear the internal I/O stream, then the thing is that read operations need to subscribe to the source of those output events
        /// instead of just writting into the I/O stream and then expecting that the read/write output shows up in upcoming I/O stream reads.
        /// On the other hand, using rx adds asynchronous execution, so that subscribe action is always executed asynchronously.
        /// </para>
        /// </remarks>
        /// <returns>An observable wrapping the task used for running the command text.</returns>
        /// <param name="commandText">Command text.</param>
        /// <param name="password">The command password.</param>
        public async Task<IObservable<string>> RunSudoCommandAsync(string commandText, SecureString password)
        {
            // Fails with SshCommandException before any shell is opened when the login shell is
            // not one of the listed ones.
            await EnsureValidShellAsync().ConfigureAwait(false);
            string sudoCommandText = GetSudoCommandText(commandText);
            var shell = commandRunner.ExecuteSudoCommand(sudoCommandText, password);
            double shellTimeoutSecs;
            // The user-scope variable XMA_SUDO_SHELL_TIMEOUT_SECS sets the allowed silence in
            // seconds; a missing or non-numeric value falls back to 300.
            if (!double.TryParse(Environment.GetEnvironmentVariable("XMA_SUDO_SHELL_TIMEOUT_SECS", EnvironmentVariableTarget.User), out shellTimeoutSecs)) {
                shellTimeoutSecs = TimeSpan.FromMinutes(5).TotalSeconds;
            }

            // The shell is created before subscription and disposed with the first subscription,
            // so this observable serves one subscriber.
            return Observable.Create<string>((observer) =>
                {
                    try
                    {
                        Func<Task<string>> readShellOutputAsync = () => ReadShellOutputAsync(shell);

                        var outputStopwatch = new Stopwatch();
                        var entireOutputLines = new List<string>();
                        string finalOutput = null;

                        // FromAsync plus Repeat reads the shell one 1024-byte chunk at a time,
                        // each read starting after the previous one finished, until TakeWhile
                        // stops or a read throws.
                        var outputSubscription = Observable.FromAsync(readShellOutputAsync)
                            .Repeat()
                            .TakeWhile((output) => 
                                {
                                    // Lines are kept across all chunks so the end flag is found on
                                    // any line read so far; empty lines are dropped.
                                    entireOutputLines.AddRange(output.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries));
                                    bool shouldContinue = ShouldContinueReadingShellOutput(output, entireOutputLines, outputStopwatch, shellTimeoutSecs, out finalOutput);
                                    // The chunk holding the flag fails TakeWhile and never reaches
                                    // Subscribe, so its text before the flag is sent from here.
                                    if (!shouldContinue && !string.IsNullOrEmpty(finalOutput))
                                    {
                                        observer.OnNext(finalOutput);
                                    }
                                    return shouldContinue;
                                }).Subscribe(output => 
                                    {
                                        if (!string.IsNullOrWhiteSpace(output))
                                        {
                                            observer.OnNext(output.Trim());
                                        }
                                    }, 
                                    ex => observer.OnError(ex),
                                    () => 
                                    {
                                        // On normal completion the flag is the last value, giving
                                        // subscribers an explicit end marker.
                                        observer.OnNext(sudoCommandEndFlag);
                                        observer.OnCompleted();
                                    });

                        return new System.Reactive.Disposables.CompositeDisposable(shell, outputSubscription);
                    }
                    catch (Exception ex)
                    {
                        observer.OnError(ex);
                        return System.Reactive.Disposables.Disposable.Empty;
                    }
                });
        }

        /// <summary>
        /// Runs a remote command using bash.
        /// </summary>
        /// <returns>The task used for running the command text.</returns>
        /// <param name="commandText">Command text.</param>
        /// <param name="logError">If set to <c>true</c>, log error.</param>
        public async Task<string> RunBashCommandAsync(string commandText, bool logError = true)
        {
            using (var command = await commandRunner.ExecuteBashCommandAsync(commandText, logError).ConfigureAwait(false))
            {
                command.ThrowIfError();

                return GetCommandResult(command);
            }
        }

        /// <summary>
        /// Runs a remote command asynchronously.
        /// </summary>
        /// <returns>The task used for running the command text.</returns>
        /// <param name="commandText">Command text.</param>
        /// <param name="logError">If set to <c>true</c>, log error.</param>
        public async Task<string> RunCommandAsync(string commandText, bool logError = true)
        {
            using (var command = await commandRunner.ExecuteCommandAsync(commandText, logError).ConfigureAwait(false))
            {
                command.ThrowIfError();

                return GetCommandResult(command);
            }
        }

        /// <summary>
        /// Runs a remote command without reading the command output.
        /// </summary>
        /// <returns>A task whose result is whether the command ran without error.</returns>
        /// <param name="commandText">Command text.</param>
        public async Task<bool> TryRunCommandAsync(string commandText)
        {
            // Runs with error logging off; only whether the command succeeded is kept.
            var command = await commandRunner.ExecuteCommandAsync(commandText, false).ConfigureAwait(false);

            var result = command.Succeeded();
            command.Dispose();
            return result;
        }

        /// <summary>
        /// Enumerates the files asynchronously in the specified directory.
        /// </summary>
        /// <returns>A task whose result is the enumeration of file paths.</returns>
        /// <param name="directory">Directory path.</param>
        /// <param name="recursive">If set to <c>true</c>, descend into subdirectories recursively.</param>
        /// <param name="filter">File path filter.</param>
        public async Task<IEnumerable<string>> EnumerateFilesAsync(string directory, bool recursive = true, string filter = null)
        {
            var commandText = this.GetFindFilesCommandText(directory, recursive, filter);
            var output = await this.RunBashCommandAsync(commandText).ConfigureAwait(false);
            // Splits on the local newline characters. On Windows both \r and \n split and empty
            // entries are dropped, so \n-only remote output splits the same way.
            return output.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Enumerates the directories asynchronously in the specified directory.
        /// </summary>
        /// <returns>A task whose result is the enumeration of directory paths.</returns>
        /// <param name="directory">Directory path.</param>
        /// <param name="filter">Directory path filter.</param>
        public async Task<IEnumerable<string>> EnumerateDirectoriesAsync(string directory, string filter = null)
        {
            var commandText = this.GetFindDirectoriesCommandText(directory, filter);
            var output = await this.RunBashCommandAsync(commandText).ConfigureAwait(false);
            // find lists the start directory itself; that line is dropped only when it equals the
            // argument exactly.
            return output.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList().Where(d => d != directory);
        }

        /// <summary>
        /// Gets the checksum of a remote file.
        /// </summary>
        /// <returns>A task whose result is the checksum.</returns>
        /// <param name="file">File path.</param>
        public async Task<string> GetFileChecksumAsync(string file)
        {
            var commandText = await this.GetFileChecksumCommandTextAsync(file).ConfigureAwait(false);
            var output = await this.RunCommandAsync(commandText).ConfigureAwait(false);
            var checksums = await this.GetChecksumLinesAsync(output).ConfigureAwait(false);
            // Null when the output is empty.
            return checksums.FirstOrDefault();
        }

        /// <summary>
        /// Gets the sorted checksums of all the remote files in the specified 
        /// directory, descending into subdirectories recursively.
        /// </summary>
        /// <returns>A task whose result is the sorted checksums.</returns>
        /// <param name="directory">Directory path.</param>
        public async Task<IEnumerable<string>> GetDirectoryChecksumAsync(string directory)
        {
            var commandText = await this.GetDirectoryChecksumCommandTextAsync(directory).ConfigureAwait(false);
            var output = await this.RunCommandAsync(commandText).ConfigureAwait(false);
            return await this.GetChecksumLinesAsync(output).ConfigureAwait(false);
        }

        /// <summary>
        /// Determines whether a remote directory exists asynchronously.
        /// </summary>
        /// <returns>A task whose result is whether the directory exists.</returns>
        /// <param name="path">Directory path.</param>
        public async Task<bool> DirectoryExistsAsync(string path)
        {
            var commandText = this.GetLsCommandText(path);

            // A blank path returns false without contacting the host.
            if (string.IsNullOrWhiteSpace(commandText))
            {
                return false;
            }

            return await this.TryRunCommandAsync(commandText).ConfigureAwait(false);
        }

        /// <summary>
        /// Determines whether a remote file exists asynchronously.
        /// </summary>
        /// <returns>A task whose result is whether the directory exists.</returns>
        /// <param name="file">File path.</param>
        public async Task<bool> FileExistsAsync(string file)
        {
            var commandText = this.GetLsCommandText(file);

            if (string.IsNullOrWhiteSpace(commandText))
            {
                return false;
            }

            return await this.TryRunCommandAsync(commandText).ConfigureAwait(false);
        }

        /// <summary>
        /// Try to copy a remote file to a destination path asynchronously.
        /// </summary>
        /// <returns>A tasks whose result is whether the remote file was copied.</returns>
        /// <param name="source">Source file path.</param>
        /// <param name="destination">Destination file path.</param>
        public async Task<bool> TryCopyFileAsync(string source, string destination)
        {
            var commandText = this.GetCopyFileCommandText(source, destination);

            return await this.TryRunCommandAsync(commandText).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies a remote file to a destination path asynchronously.
        /// </summary>
        /// <returns>The task used for copying the file.</returns>
        /// <param name="source">Source file path.</param>
        /// <param name="destination">Destination file path.</param>
        public async Task CopyFileAsync(string source, string destination)
        {
            var commandText = this.GetCopyFileCommandText(source, destination);

            await this.RunCommandAsync(commandText).ConfigureAwait(false);
        }

        /// <summary>
        /// Try to copy a remote directory to a destination path asynchronously.
        /// </summary>
        /// <returns>A tasks whose result is whether the remote directory was copied.</returns>
        /// <param name="source">Source directory path.</param>
        /// <param name="destination">Destination directory path.</param>
        public async Task<bool> TryCopyDirectoryAsync(string source, string destination)
        {
            var commandText = this.GetCopyDirectoryCommandText(source, destination);

            return await this.TryRunCommandAsync(commandText).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies a remote directory to a destination path asynchronously.
        /// </summary>
        /// <returns>The task used for copying the directory.</returns>
        /// <param name="source">Source directory path.</param>
        /// <param name="destination">Destination directory path.</param>
        public async Task CopyDirectoryAsync(string source, string destination)
        {
            var commandText = this.GetCopyDirectoryCommandText(source, destination);

            await this.RunCommandAsync(commandText).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates the remote directory asynchronously.
        /// </summary>
        /// <returns>The task used for creating the directory.</returns>
        /// <param name="path">Full directory path.</param>
        public async Task CreateDirectoryAsync(string path)
        {
            // -p creates missing parents and succeeds when the directory already exists.
            var commandText = $"mkdir -p \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(path))}\"";

            await this.RunCommandAsync(commandText).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the remote directory asynchronously.
        /// </summary>
        /// <returns>The task used for removing the directory.</returns>
        /// <param name="path">Directory path.</param>
        public async Task DeleteDirectoryAsync(string path)
        {
            var commandText = "rm -R \"" + EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(path)) + "\"";

            await this.RunCommandAsync(commandText, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the remote file asynchronously.
        /// </summary>
        /// <returns>The task used for removing the file.</returns>
        /// <param name="file">File path.</param>
        public async Task DeleteFileAsync(string file)
        {
            var commandText = "rm \"" + EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(file)) + "\"";

            await this.RunCommandAsync(commandText, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the home directory path asynchronously.
        /// </summary>
        /// <returns>A task whose result is the full path.</returns>
        public async Task<string> GetHomeDirectoryAsync()
        {
            // Cached on the first non-empty result; an empty HOME is asked for again next time.
            if (string.IsNullOrEmpty(this.serverHomeDirectory))
            {
                var commandText = "printenv HOME";
                this.serverHomeDirectory = await this.RunCommandAsync(commandText).ConfigureAwait(false);
            }

            return this.serverHomeDirectory;
        }

        /// <summary>
        /// Uncompress a local ZIP file in a destination remote folder asynchronously.
        /// </summary>
        /// <returns>The task used for copying the directory.</returns>
        /// <param name="file">Source local file path.</param>
        /// <param name="destinationFolder">Destination remote directory path.</param>
        public async Task UnzipAsync(string file, string destinationFolder)
        {
            var commandText = "unzip -o \"" + EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(file)) + "\" -d \"" + EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(destinationFolder)) + "\"";

            await this.RunCommandAsync(commandText).ConfigureAwait(false);
        }

        /// <summary>
        /// Opens the remote file.
        /// </summary>
        /// <returns>The task used for opening the file.</returns>
        /// <param name="file">File path.</param>
        public async Task OpenAsync(string file)
        {
            var commandText = "open \"" + EscapeForDoubleQuotes(file) + "\"";

            await this.RunCommandAsync(commandText).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets remote enviromnet variable asynchronously.
        /// </summary>
        /// <returns>The task used for setting the env variable.</returns>
        /// <param name="var">Env variable name.</param>
        /// <param name="value">Env variable value.</param>
        public async Task SetEnvVarAsync(string var, string value)
        {
            var commandText = "export " + var + "=\"" + EscapeForDoubleQuotes(value) + "\"";

            await this.RunBashCommandAsync(commandText).ConfigureAwait(false);
        }

        /// <summary>
        /// Unsets the remote environment variable asynchronously.
        /// </summary>
        /// <returns>The task used for unsetting the env variable.</returns>
        /// <param name="var">Env variable name to unset.</param>
        public async Task UnsetEnvVarAsync(string var)
        {
            var commandText = "unset " + var;

            await this.RunBashCommandAsync(commandText).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts the process with LaunchCtl asynchronously.
        /// </summary>
        /// <returns>A task whose result is information about the launched process.</returns>
        /// <param name="exeFile">Full exe file path.</param>
        /// <param name="port">Process listen port.</param>
        /// <param name="developerMode">Whether to host the MonoMac app in a MonoDevelop addin.</param>
        /// <param name="timeout">Timeout seconds to wait for process to start.</param>
        /// <param name="options">Options to start the process.</param>
        public async Task<LaunchCtlProcessInformation> StartProcessWithLaunchCtlAsync(string exeFile, int port, bool developerMode, int timeout, StartOptions options)
        {
            string baseDirectory = await this.GetBaseDirectoryAsync(exeFile, options).ConfigureAwait(false);
            string userDirectory = await this.GetHomeDirectoryAsync().ConfigureAwait(false);
            string logsDirectory = await this.GetLogsDirectoryAsync().ConfigureAwait(false);

            // The first GUID group, 8 hex characters, e.g. "3f2a9c1e".
            var sessionIdParts = Guid.NewGuid().ToString().Split('-');
            var sessionId = sessionIdParts.First();

            // A separate call, so its random suffix differs from the one inside baseDirectory's
            // name.
            var appName = GetExecutableUniqueIdentifier(exeFile, options);
            var outputFileName = GetOutputFileName(baseDirectory);
            var errorFileName = GetErrorFileName(logsDirectory, appName);

            var plist = await this.CreatePListAsync(appName, exeFile, port, developerMode, outputFileName, errorFileName, sessionId, options).ConfigureAwait(false);

            var remoteFile = string.Format("{0}/{1}", baseDirectory, "app.plist");
            await this.commandRunner.UploadAsync(plist, remoteFile).ConfigureAwait(false);

            // Both log files exist before the job is loaded and before the returned information
            // points at the output file.
            await this.TouchAsync(outputFileName).ConfigureAwait(false);
            await this.TouchAsync(errorFileName).ConfigureAwait(false);

            // -S Aqua loads the job into the user's graphical login session.
            var loadCommand = $"launchctl load -S Aqua \"{EscapeForDoubleQuotes(remoteFile)}\"";

            try
            {
                await this.RunCommandAsync(loadCommand).ConfigureAwait(false);

                return new LaunchCtlProcessInformation(sessionId, outputFileName, this);
            }
            catch (UserNotLoggedInException)
            {
                // The username is the last segment of HOME, e.g. "/Users/dev" gives "dev".
                var username = userDirectory.Split("/".ToCharArray()).Last();
                tracer.Error(Strings.SshCommands.CouldNotStartProcessBecauseUserIsNotLoggedIn(username));
                throw;
            }
        }

        /// <summary>
        /// Determines whether mono is installed asynchronously.
        /// </summary>
        /// <returns>A task whose result is whether mono is installed.</returns>
        public async Task<bool> IsMonoInstalledAsync()
        {
            // Any failure, including the not-found exception from GetMonoDirectoryAsync, reads as
            // not installed.
            try
            {
                var monoDirectory = await this.GetMonoDirectoryAsync().ConfigureAwait(false);
                return !string.IsNullOrEmpty(monoDirectory);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the process with Mono asynchronously.
        /// </summary>
        /// <returns>The task used for starting the process.</returns>
        /// <param name="exeFile">Full exe file path.</param>
        /// <param name="debugPort">Local port for a Mono debugger to connect (usually <c>10000</c>).</param>
        /// <param name="envVars">Environment variables for the Mono process.</param>
        public async Task StartProcessWithMonoAsync(string exeFile, int debugPort = -1, string envVars = null)
        {
            string userDirectory = await this.GetHomeDirectoryAsync().ConfigureAwait(false);
            string monoDirectory = await this.GetMonoDirectoryAsync().ConfigureAwait(false);

            string startCommand = string.Empty;
            if (debugPort > 0)
                startCommand = $"\"{EscapeForDoubleQuotes(monoDirectory)}\" --debug --debugger-agent=transport=dt_socket,address=127.0.0.1:{debugPort} \"{EscapeForDoubleQuotes(exeFile)}\"";
            else
                startCommand = $"\"{EscapeForDoubleQuotes(monoDirectory)}\" \"{EscapeForDoubleQuotes(exeFile)}\"";

            // envVars is prepended unescaped, e.g. "A=1 B=2", so the assignments apply only to
            // this command.
            if (!string.IsNullOrEmpty(envVars))
                startCommand = $"{envVars} {startCommand}";

            try
            {
                await this.RunCommandAsync(startCommand).ConfigureAwait(false);
            }
            catch (UserNotLoggedInException)
            {
                var username = userDirectory.Split("/".ToCharArray()).Last();

                tracer.Error(Strings.SshCommands.CouldNotStartProcessBecauseUserIsNotLoggedIn(username));

                throw;
            }
        }

        /// <summary>
        /// Generates the private and corresponding public SSH RSA 2048 key pair asynchronously.
        /// The private key will be saved in <paramref name="privateKeyFile"/>.
        /// The public key will be saved in <paramref name="publicKeyFile"/>.
        /// Both of them in PEM format.
        /// </summary>
        /// <returns>A task to wait for keys generation.</returns> 
        /// <param name="publicKeyFile">The public key PEM file path.</param>
        /// <param name="privateKeyFile">The private key PEM file path.</param>
        /// <param name="passPhrase">An optional secure string with the pass phrase for the key.
        /// This pass phrase will be added to any command that uses that key, e.g. an SSH session.</param>
        public async Task GenerateSshKeysAsync(IMessagingScpClient scpClient, string publicKeyFile, string privateKeyFile, SecureString passPhrase = null)
        {
            var baseDirectory = await this.GetSshTempServerPathAsync().ConfigureAwait(false);
            // The pair is generated on the remote host under a GUID name; ssh-keygen writes the
            // public key beside it with ".pub".
            var baseFilename = string.Format("{0}/{1}", baseDirectory, Guid.NewGuid());
            // With no passphrase, -N "" creates an unencrypted key. -m PEM writes the private key
            // in PEM rather than the OpenSSH format.
            var passphraseOption = passPhrase == null ? string.Empty : EscapeForDoubleQuotes(passPhrase.ToUnsecureString());
            var keysGenerationCommand = $"ssh-keygen -b 2048 -t rsa -m PEM -f \"{baseFilename}\" -q -N \"{passphraseOption}\"";

            using var command = await this.commandRunner.ExecuteCommandAsync(keysGenerationCommand).ConfigureAwait(false);

            if (!command.Succeeded())
            {
                var errorMessage = String.IsNullOrEmpty(command.Error) ? Resources.SshCommands_SshKeysGenerationFailed : String.Format(Resources.SshCommands_SshKeysGenerationFailedDetailed, command.Error);
                throw new SshKeysGenerationException(errorMessage);
            }

            // The local folder for the private key is created before anything is downloaded into
            // it.
            if (!Directory.Exists(Path.GetDirectoryName(privateKeyFile)))
                Directory.CreateDirectory(Path.GetDirectoryName(privateKeyFile));

            try
            {
                await scpClient.DownloadAsync(baseFilename, new FileInfo(privateKeyFile)).ConfigureAwait(false);
                await scpClient.DownloadAsync(baseFilename + ".pub", new FileInfo(publicKeyFile)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new SshKeysGenerationException(Resources.SshCommands_SshKeysGenerationFailed, ex);
            }
        }

        /// <summary>
        /// Determines whether the public key is authorized in the host asynchronously.
        /// </summary>
        /// <returns>A task whose result is whether the key is authorized.</returns>
        /// <param name="publicKeyFile">The public key PEM file path.</param>
        public async Task<bool> HasAuthorizedKeyAsync(string publicKeyFile)
        {
            // The whole key line is the grep pattern, and any matching line counts. Exit status is
            // not checked, so no match and a missing file both give false.
            var publicKey = File.ReadAllText(publicKeyFile).Trim();

            var sshPath = await this.GetSshServerPathAsync().ConfigureAwait(false);

            var hasAuthorizedKeyCommand = string.Format("grep \"{0}\" \"{1}/authorized_keys\"", EscapeForDoubleQuotes(publicKey), EscapeForDoubleQuotes(sshPath));

            using var command = await this.commandRunner.ExecuteCommandAsync(hasAuthorizedKeyCommand).ConfigureAwait(false);

            return !string.IsNullOrEmpty(command.Result);
        }

        /// <summary>
        /// Adds an authorized key to the host asynchronously.
        /// </summary>
        /// <returns>A task used for adding the authorized key.</returns>
        /// <param name="publicKeyFile">The public key PEM file path.</param>
        /// <param name="scpClient">An SCP client instance.</param>
        public async Task AddAuthorizedKeyAsync(string publicKeyFile, IMessagingScpClient scpClient)
        {
            var sshTempPath = await this.GetSshTempServerPathAsync().ConfigureAwait(false);
            // Uploaded to a GUID-named temporary file under the keys folder.
            var tempFile = string.Format("{0}/{1}", sshTempPath, Guid.NewGuid());

            try
            {
                await scpClient.UploadAsync(new FileInfo(publicKeyFile), tempFile).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new SshKeysGenerationException(Resources.SshCommands_SshKeysGenerationFailed, ex);
            }

            var sshPath = await this.GetSshServerPathAsync().ConfigureAwait(false);

            // >> appends and creates authorized_keys if it is missing.
            var addAuthorizedKeyCommand = string.Format("cat \"{0}\" >> \"{1}/authorized_keys\"", EscapeForDoubleQuotes(tempFile), EscapeForDoubleQuotes(sshPath));

            using var command = await this.commandRunner.ExecuteCommandAsync(addAuthorizedKeyCommand).ConfigureAwait(false);

            if (!command.Succeeded())
            {
                var error = command.Error ?? string.Empty;
                var errorMessage = String.IsNullOrEmpty(error) ? Resources.SshCommands_SshKeysGenerationFailed : String.Format(Resources.SshCommands_SshKeysGenerationFailedDetailed, error);
                throw new SshKeysGenerationException(errorMessage);
            }
        }

        /// <summary>
        /// Removes an authorized key from the host asynchronously.
        /// </summary>
        /// <returns>A task used for removing the authorized key.</returns>
        /// <param name="publicKeyFile">The public key PEM file path.</param>
        /// <param name="scpClient">An SCP client instance.</param>
        public async Task RemoveAuthorizedKeyAsync(string publicKeyFile, IMessagingScpClient scpClient)
        {
            var publicKey = File.ReadAllText(publicKeyFile).Trim();

            var sshPath = await this.GetSshServerPathAsync().ConfigureAwait(false);

            var builder = new StringBuilder();

            // Overwrite the authorized_keys removing the public key.
            builder.AppendFormat("if test -f \"{0}/authorized_keys\"; ", EscapeForDoubleQuotes(sshPath));
            // grep -v exits 0 when lines remain, 1 when none remain (the key was the only line)
            // and 2 on error. [ $? -lt 2 ] accepts 0 and 1, so removing the last key still empties
            // the file. The file ~/.ssh/tmp is the same as {sshPath}/tmp because sshPath is built
            // from HOME.
            builder.AppendFormat("then if grep -v \"{0}\" \"{1}/authorized_keys\" > ~/.ssh/tmp; [ $? -lt 2 ]; ", EscapeForDoubleQuotes(publicKey), EscapeForDoubleQuotes(sshPath));
            // Redirecting into the existing file keeps its permissions and ownership.
            builder.AppendFormat("then cat \"{0}/tmp\" > \"{0}/authorized_keys\" && rm \"{0}/tmp\"; ", EscapeForDoubleQuotes(sshPath));
            builder.AppendFormat("else rm \"{0}/tmp\"; ", EscapeForDoubleQuotes(sshPath));
            builder.Append("fi; fi");

            var removeAuthorizedKeyCommand = builder.ToString();

            // Runs through bash because if/then/fi and $? do not work under csh or tcsh, which are
            // accepted login shells.
            using var command = await this.commandRunner.ExecuteBashCommandAsync(removeAuthorizedKeyCommand).ConfigureAwait(false);

            if (!command.Succeeded())
            {
                var error = command.Error ?? string.Empty;
                var errorMessage = String.IsNullOrEmpty(error) ? Resources.SshCommands_SshKeysRemovalFailed : String.Format(Resources.SshCommands_SshKeysRemovalFailedDetailed, error);
                throw new SshKeysGenerationException(errorMessage);
            }
        }

        /// <summary>
        /// Gets the mono directory asynchronously.
        /// </summary>
        /// <returns>A task whose result is the mono directory.</returns>
        public async Task<string> GetMonoDirectoryAsync()
        {
            // mono64 is preferred over mono. A found path is cached; an empty result is looked up
            // again on the next call.
            if (string.IsNullOrEmpty(this.serverMonoDirectory))
            {
                this.serverMonoDirectory = await this.GetMonoDirectoryAsync("mono64").ConfigureAwait(false);

                if (string.IsNullOrEmpty(this.serverMonoDirectory))
                {
                    this.serverMonoDirectory = await this.GetMonoDirectoryAsync("mono").ConfigureAwait(false);
                }
            }

            // When neither is found, both probe lists are logged and included in the thrown
            // SshCommandException.
            if (string.IsNullOrEmpty(serverMonoDirectory))
            {
                tracer.Error(Resources.SshCommands_MonoNotFound);

                var mono64ProbingOptions = await this.GetMonoProbingOptionsAsync("mono64").ConfigureAwait(false);
                var monoProbingOptions = await this.GetMonoProbingOptionsAsync("mono").ConfigureAwait(false);
                var diagnostics = string.Format(
                    Resources.SshCommands_MonoNotFoundDiagnostics,
                    string.Join(", ", mono64ProbingOptions.Concat(monoProbingOptions))
                );

                tracer.Error(diagnostics);
                throw new SshCommandException(diagnostics);
            }
            else
            {
                tracer.Info(Resources.SshCommands_MonoFound, serverMonoDirectory);
            }

            return this.serverMonoDirectory;
        }

        /// <summary>
        /// Gets the Mono version asynchronously.
        /// </summary>
        /// <returns>A task (string) whose result is the Mono version from the specified directory.</returns>
        public async Task<string> GetMonoVersionAsync()
        {
            var monoDirectory = await this.GetMonoDirectoryAsync().ConfigureAwait(false);
            var commandText = $"\"{EscapeForDoubleQuotes(monoDirectory)}\" --version";
            var output = await this.RunCommandAsync(commandText).ConfigureAwait(false);

            //Extract version number from output
            var result = Regex.Match(output, @"(\d+\.\d+\.\d+\.\d+)|(\d+\.\d+\.\d+)");

            if (result != null && result.Success && !string.IsNullOrEmpty(result.Value))
                return result.Value.Trim();

            return null;
        }

        /// <summary>
        /// Gets the remote path of a file in the packages cache asynchronously.
        /// </summary>
        /// <returns>A task whose result is the full remote path.</returns>
        /// <param name="filename">Package file name.</param>
        public async Task<string> GetCachePackagePathAsync(string filename)
        {
            var userDirectory = await this.GetHomeDirectoryAsync().ConfigureAwait(false);

            return PlatformPath.GetPathForUnix(Path.Combine(MessagingContext.GetCachePackagesPath(userDirectory), filename));
        }

        /// <summary>
        /// Touches the remote file asynchronously.
        /// </summary>
        /// <returns>The task used for touching the file.</returns>
        /// <param name="filename">Filename.</param>
        public Task TouchAsync(string filename)
        {
            var commandText = "touch  \"" + EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(filename)) + "\"";

            return this.RunCommandAsync(commandText);
        }

        private async Task EnsureValidShellAsync()
        {
            string[] supportedShells = new string[] { "bash", "zsh", "ksh", "tcsh", "sh", "csh" };
            var shell = await this.RunCommandAsync("echo $0").ConfigureAwait(false);
            // Dashes are stripped, e.g. "-zsh" becomes "zsh". The match is exact, so a path such
            // as "/bin/bash" is not accepted.
            if (!supportedShells.Contains(shell.Replace("-", string.Empty)))
            {
                var error = string.Format(Resources.SshCommands_ShellNotSupported_Error, shell, string.Join(", ", supportedShells));
                throw new SshCommandException(error);
            }
        }

        private async Task<string> ReadShellOutputAsync(ShellStream shell)
        {
            byte[] readBuffer = new byte[1024];
            // Only the bytes actually read are decoded. A read of 0 bytes gives "", which counts
            // as silence.
            string output = Encoding.UTF8.GetString(readBuffer.Take(await shell.ReadAsync(readBuffer, 0, readBuffer.Length).ConfigureAwait(false)).ToArray());

            return output;
        }

        private bool ShouldContinueReadingShellOutput(string currentOutput, IEnumerable<string> entireOutputLines, Stopwatch outputStopwatch, double shellTimeoutSecs, out string finalOutput)
        {
            if (IsShellUnresponsive(currentOutput, outputStopwatch, shellTimeoutSecs))
            {
                throw new SshCommandException(String.Format(Resources.SshCommands_ShellStream_Unresponsive, shellTimeoutSecs));
            }

            // Looks at every line read so far, not just the current chunk.
            if (entireOutputLines.Any(l => l.Trim() == sudoCommandEndFlag))
            {
                finalOutput = GetShellFinalOutput(currentOutput);
                return false;
            }

            finalOutput = null;
            return true;
        }

        private bool IsShellUnresponsive(string output, Stopwatch outputStopwatch, double shellTimeoutSecs)
        {
            bool unresponsive = false;

            if (string.IsNullOrEmpty(output))
            {
                // Measures continuous silence: the first empty read starts the stopwatch, any
                // output stops it, and the next empty read restarts it from zero. With the default
                // of 300 s, only 300 s without any output counts as unresponsive.
                unresponsive = outputStopwatch.IsRunning && outputStopwatch.Elapsed.TotalSeconds >= shellTimeoutSecs;
                if (unresponsive)
                    outputStopwatch.Stop();
                else if (!outputStopwatch.IsRunning)
                    outputStopwatch.Restart();
            }
            else
            {
                if (outputStopwatch.IsRunning)
                    outputStopwatch.Stop();
            }

            return unresponsive;
        }

        private string GetShellFinalOutput(string output)
        {
            string finalOutput = null;

            // Text before the first flag in this chunk, e.g. "done\r\nxma-end\r\n$ " gives "done".
            // Null when this chunk has no flag.
            if (output.Contains(sudoCommandEndFlag))
                finalOutput = output.Split(new string[] { sudoCommandEndFlag }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();

            return finalOutput;
        }

        private string GetFindFilesCommandText(string directory, bool recursive, string filter)
        {
            var commandText = $"find \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(directory))}\" -type f";

            if (!recursive)
            {
                commandText += " -maxdepth 1";
            }

            if (!string.IsNullOrEmpty(filter))
            {
                // The filter is a grep regular expression matched against the whole path.
                commandText += " | grep \"" + EscapeForDoubleQuotes(filter) + "\"";
            }

            return commandText;
        }

        private string GetFindDirectoriesCommandText(string directory, string filter)
        {
            var commandText = $"find \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(directory))}\" -maxdepth 1 -type d";

            if (!string.IsNullOrEmpty(filter))
            {
                commandText += " | grep \"" + EscapeForDoubleQuotes(filter) + "\"";
            }

            return commandText;
        }

        private async Task<string> GetFileChecksumCommandTextAsync(string file)
        {
            var hashTool = await this.GetHashToolAsync().ConfigureAwait(false);
            return $"{hashTool} \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(file))}\" | awk \"{{ print $1 }}\"";
        }

        private async Task<string> GetDirectoryChecksumCommandTextAsync(string directory)
        {
            // The trailing slash makes find descend into a start path that is a symlink to a
            // directory.
            if (!directory.EndsWith("/")) directory += "/";

            var hashTool = await this.GetHashToolAsync().ConfigureAwait(false);
            // {{ and }} are literal braces in the interpolated string.
            return $"find \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(directory))}\" -type f | while read line ; do {hashTool} \"$line\" | awk \"{{ print $1 }}\" ; done";
        }

        private string GetLsCommandText(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            var unixPath = PlatformPath.GetPathForUnix(path);

            return "ls \"" + EscapeForDoubleQuotes(unixPath) + "\"";
        }

        private async Task<string> GetHashToolAsync()
        {
            if (string.IsNullOrEmpty(this.serverHashTool))
            {
                var toolName = "shasum";
                var getHashToolCommand = $"which {toolName}";
                var getHashToolResult = await this.commandRunner.ExecuteCommandAsync(getHashToolCommand, false).ConfigureAwait(false);
                var hashTool = GetCommandResult(getHashToolResult);

                // which prints nothing when shasum is not on the remote PATH.
                if (string.IsNullOrEmpty(hashTool))
                {
                    var errorMessage = string.Format(Resources.SshCommands_HashToolNotFound, toolName);
                    tracer.Error(errorMessage);
                    throw new SshCommandException(errorMessage);
                }

                // -a 256 selects SHA-256. The tool is cached after the first successful lookup.
                this.serverHashTool = $"{hashTool} -a 256";
            }

            return this.serverHashTool;
        }

        private string GetCopyFileCommandText(string source, string destination)
        {
            return "cp -f \"" + EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(source)) + "\" \"" + EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(destination)) + "\"";
        }

        private string GetCopyDirectoryCommandText(string source, string destination)
        {
            return "cp -r \"" + EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(source)) + "\" \"" + EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(destination)) + "\"";
        }

        private async Task<IEnumerable<string>> GetChecksumLinesAsync(string checksumContent)
        {
            var lines = new List<string>();

            using (var reader = new StringReader(checksumContent))
            {
                string line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    // The first space-separated field, which is the hex digest in shasum's "digest
                    // path" lines. A blank line adds null.
                    var checksum = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    lines.Add(checksum);
                }
            }

            return lines;
        }

        private async Task<Stream> CreatePListAsync(string appName, string exeFile, int port, bool developerMode, string outputFileName, string errorFileName, string sessionId, StartOptions options = null)
        {
            var monoDirectory = await this.GetMonoDirectoryAsync().ConfigureAwait(false);
            var parameters = this.GetParameters(exeFile, port, developerMode, sessionId, options);

            // Resource placeholders: {0} mono path, {1} app name, {2} stdout file, {3} stderr
            // file, {4} arguments one per line.
            var plist = string.Format(Resources.SshCommands_ConfigurablePList, monoDirectory, appName, outputFileName, errorFileName, string.Join(Environment.NewLine, parameters));
            var bytes = Encoding.UTF8.GetBytes(plist);
            return new MemoryStream(bytes);
        }

        private IEnumerable<string> GetParameters(string exeFile, int port, bool developerMode, string sessionId, StartOptions options = null)
        {
            var parameters = new List<string>();

            parameters.Add(this.PListStringOf("--debug"));
            parameters.Add(this.PListStringOf(exeFile));
            parameters.Add(this.PListStringOf(string.Format("-port={0}", port.ToString())));
            parameters.Add(this.PListStringOf(string.Format("-sessionId={0}", sessionId)));
            parameters.Add(this.PListStringOf(string.Format("-culture={0}", Thread.CurrentThread.CurrentUICulture.Name)));
            parameters.Add(this.PListStringOf(string.Format("-version={0}", MessagingContext.GetVersion())));
            parameters.Add(this.PListStringOf(string.Format("-versionInfo={0}", MessagingContext.GetVersionInfo())));

            if (options != null)
            {
                parameters.AddRange(options.ToArgs().Select((arg) => this.PListStringOf(arg)));
            }

            if (developerMode)
            {
                parameters.Add(this.PListStringOf("-developerMode=true"));
            }

            return parameters;
        }

        private string PListStringOf(string parameter)
        {
            return string.Format("<string>{0}</string>", parameter);
        }

        private async Task<string> GetMonoDirectoryAsync(string monoIdentifier)
        {
            string monoDirectory = null;
            var options = await this.GetMonoProbingOptionsAsync(monoIdentifier).ConfigureAwait(false);
            foreach (var option in options)
            {
                // which prints a path only when the name or full path resolves to an executable;
                // the first probe that prints something wins.
                var commandText = $"which {option}";
                var command = await this.commandRunner.ExecuteCommandAsync(commandText, false).ConfigureAwait(false);
                var result = this.GetCommandResult(command);

                if (!string.IsNullOrEmpty(result))
                {
                    monoDirectory = result;
                    break;
                }
            }

            return monoDirectory;
        }

        private async Task<string> GetSshTempServerPathAsync()
        {
            var userDirectory = await this.GetHomeDirectoryAsync().ConfigureAwait(false);
            string path = PlatformPath.GetPathForUnix(MessagingContext.GetXmaKeysPath(userDirectory));
            if (!await this.DirectoryExistsAsync(path).ConfigureAwait(false))
            {
                await this.CreateDirectoryAsync(path).ConfigureAwait(false);
            }

            return path;
        }

        private async Task<string> GetSshServerPathAsync()
        {
            var userDirectory = await this.GetHomeDirectoryAsync().ConfigureAwait(false);
            // Path.Combine uses the local separator, so the result is converted to a Unix path.
            string path = PlatformPath.GetPathForUnix(Path.Combine(userDirectory, ".ssh"));
            if (!await this.DirectoryExistsAsync(path).ConfigureAwait(false))
            {
                await this.CreateDirectoryAsync(path).ConfigureAwait(false);
            }

            return path;
        }

        private async Task<IEnumerable<string>> GetMonoProbingOptionsAsync(string monoIdentifier)
        {
            var userDirectory = await this.GetHomeDirectoryAsync().ConfigureAwait(false);

            return new string[]
            {
                monoIdentifier,
                $"/Library/Frameworks/Mono.framework/Versions/Current/bin/{monoIdentifier}",
                $"/usr/bin/{monoIdentifier}",
                $"/bin/{monoIdentifier}",
                $"/usr/local/bin/{monoIdentifier}",
                $"/usr/sbin/{monoIdentifier}",
                $"/sbin/{monoIdentifier}",
                PlatformPath.GetPathForUnix(Path.Combine(
                    MessagingContext.GetXmaMonoRuntimePath(userDirectory),
                    "bin",
                    monoIdentifier))
            };
        }

        private string GetExecutableUniqueIdentifier(string exeFile, StartOptions options)
        {
            var startTimestamp = options.GetFormattedDateTime();
            var processId = options.Id;
            var exeFileName = Path.GetFileNameWithoutExtension(exeFile);
            var randomGuid = Guid.NewGuid().ToString().Substring(0, 3);

            // Ends with the first three hex characters of a new GUID; e.g. exe "/apps/Broker.exe"
            // gives "<timestamp>.<id>.Broker.3f2".
            return string.Format("{0}.{1}.{2}.{3}", startTimestamp, processId, exeFileName, randomGuid);
        }

        private string GetCommandResult(SshCommand command)
        {
            // Empty when the command failed or printed nothing. The command is disposed here, so
            // callers must not use it afterwards.
            var result = command.Succeeded() && !string.IsNullOrEmpty(command.Result) ? command.Result.Trim() : string.Empty;
            command.Dispose();
            return result;
        }

        private string GetSudoCommandText(string commandText)
        {
            // Splits only on ";" and prefixes sudo to each part that lacks it, then appends the
            // end flag; e.g. "ls /a; sudo rm x" becomes "sudo ls /a; sudo rm x; echo xma-end".
            // Parts joined by && or | are not split.
            IEnumerable<string> commands = commandText.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Select(command => 
            {
                var sudoCommand = command.Trim();
                if (!sudoCommand.StartsWith("sudo"))
                    return "sudo " + sudoCommand;
                return sudoCommand;
            });

            string sudoCommandText = string.Join("; ", commands);

            return sudoCommandText + "; echo " + sudoCommandEndFlag;
        }

        private async Task<string> GetBaseDirectoryAsync(string exeFile, StartOptions options)
        {
            var appName = GetExecutableUniqueIdentifier(exeFile, options);
            // Lowercased unique name under /tmp, so each launch gets its own folder.
            var path = string.Format("/tmp/com.xamarin.{0}", appName.ToLowerInvariant());

            if (!await this.DirectoryExistsAsync(path).ConfigureAwait(false))
            {
                await this.CreateDirectoryAsync(path).ConfigureAwait(false);
            }

            return path;
        }

        private async Task<string> GetLogsDirectoryAsync()
        {
            var userDirectory = await this.GetHomeDirectoryAsync().ConfigureAwait(false);
            string path = PlatformPath.GetPathForUnix(MessagingContext.GetXmaLogsPath(userDirectory, null));

            if (!await this.DirectoryExistsAsync(path).ConfigureAwait(false))
            {
                await this.CreateDirectoryAsync(path).ConfigureAwait(false);
            }

            return path;
        }

        private string GetOutputFileName(string baseDirectory)
        {
            return string.Format("{0}/{1}", baseDirectory, "output.log");
        }

        private string GetErrorFileName(string logsDirectory, string appName)
        {
            return string.Format("{0}/{1}", logsDirectory, string.Format("{0}.stderr.log", appName));
        }

        private static string EscapeForDoubleQuotes(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // Backslashes are escaped first so the ones added for ", $ and ` are not doubled; e.g.
            // a"b$c becomes a\"b\$c. Null or empty gives an empty string.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
        }
    }
}
