/*
 * Runs a messaging agent as a process on this machine and supplies the file operations the
 * MessagingCommands base class calls, using the local file system directly. StartProcessAsync
 * builds a command line with a fresh session id, launches the agent's exe from its install path,
 * and waits for an output line that CheckProcessInitialization accepts. The install path and the
 * temp path are the same cache folder, keyed by agent name and instance id. Each helper does its
 * work synchronously and returns an already-finished task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    public class MessagingLocalCommands : MessagingCommands
    {
        public MessagingLocalCommands(IAgentProcessCollector processCollector, bool developerMode)
            : base(processCollector, developerMode)
        {
        }

        public override async Task StartProcessAsync(
            AgentInfo info,
            int port,
            int timeout = 60000,
            StartOptions options = null)
        {
            // The session id is the text before the first hyphen of a new GUID. It is passed to
            // the agent and used to recognise the agent's start-up output.
            var sessionId = System.Guid.NewGuid().ToString().Split('-').First();
            var currentCulture = Thread.CurrentThread.CurrentUICulture.Name;
            var version = MessagingContext.GetVersion();
            var versionInfo = MessagingContext.GetVersionInfo();

            var clientArgs = new List<string>
            {
                $"-port={port}",
                $"-sessionId={sessionId}",
                $"-culture={currentCulture}",
                $"-version={version}",
                $"-versionInfo={versionInfo}",
                $"-developerMode={developerMode}"
            };

            if (options != null)
            {
                clientArgs.AddRange(options.ToArgs());
            }

            var exeFile = Path.Combine(await GetTargetInstallPathAsync(info).ConfigureAwait(false), info.Name + ".exe");

            // Output is redirected so RunAsync can surface the agent's lines for the start-up
            // check below.
            var processInfo = new ProcessStartInfo(exeFile, string.Join(" ", clientArgs))
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            try
            {
                tracer.UserInfo(Resources.MessagingCommands_Start_Info, info.DisplayName, port);
                // Completes on the first output line that CheckProcessInitialization accepts. If
                // no such line arrives within timeout milliseconds, Timeout throws, and that
                // error, like any other failure here, is wrapped in AgentInitializationException.
                await new Process().RunAsync(processInfo)
                    .FirstOrDefaultAsync(output => CheckProcessInitialization(output, exeFile, sessionId))
                    .Timeout(TimeSpan.FromMilliseconds(timeout))
                    .GetAwaiter();
                                
                tracer.UserInfo(Resources.MessagingCommands_Start_Succeeded, info.DisplayName);
            }
            catch (Exception ex)
            {
                var errorMessage = string.Format(Resources.MessagingCommands_Start_Error, info.DisplayName);
                throw new AgentInitializationException(info.DisplayName, errorMessage, ex);
            }
        }

        public Task<bool> CheckIfRunnigAsync(AgentInfo info)
        {
            tracer.UserInfo(Resources.MessagingCommands_CheckRunning_Info, info.DisplayName);
            // Matches by process name only, so any running process with the agent's name counts,
            // not just one started by this class.
            var isRunning = Process.GetProcessesByName(info.Name).Length > 0;
            return Task.FromResult(isRunning);
        }

        protected override string GetTargetTempPath(AgentInfo info) =>
            Path.Combine(GetXmaCacheDirectory(info.Name), info.InstanceId);

        /// <summary>
        /// Installs into the temp path itself, so files are extracted in the same folder the agent
        /// runs from.
        /// </summary>
        protected override Task<string> GetTargetInstallPathAsync(AgentInfo info) =>
            Task.FromResult(GetTargetTempPath(info));

        protected override Task<bool> DirectoryExistAsync(string path) => Task.FromResult(Directory.Exists(path));

        protected override Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(path);
            return Task.CompletedTask;
        }

        protected override Task<IEnumerable<string>> GetDirectoryChecksumAsync(string path) => Task.FromResult((IEnumerable<string>)GetChecksumEntries(path));

        protected override Task<bool> UploadFileAsync(Stream source, string targetPath)
        {
            try
            {
                using (var file = File.Create(targetPath))
                {
                    // Rewinds first so that a stream which has already been read is still copied
                    // whole, which means the source must be seekable. Failures are logged and
                    // reported as false instead of being thrown.
                    source.Seek(0, SeekOrigin.Begin);
                    source.CopyTo(file);
                }
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, ex.Message);
                return Task.FromResult(false);
            }
        }

        protected override Task UnzipAsync(string file, string targetPath)
        {
            using (ZipFile zip = new ZipFile(file))
                zip.Unzip(targetPath);
            // The archive is removed only after a successful extraction. If Unzip throws, the zip
            // file stays on disk.
            File.Delete(file);
            return Task.CompletedTask;
        }

        protected override string GetXmaCacheDirectory() =>
            Path.Combine(base.GetXmaCacheDirectory(), "Local");
    }
}
