/*
 * Starts a messaging agent on a remote Unix host over SSH and maps the MessagingCommands base
 * class's file operations onto ISshCommands and IMessagingFileManager calls. StartProcessAsync
 * resolves the exe under the remote home directory and launches it through launchctl. It then
 * polls the process output every half second until CheckProcessInitialization accepts it or the
 * timeout passes. Remote paths are built with Path.Combine and then passed through
 * PlatformPath.GetPathForUnix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    public class MessagingRemoteCommands : MessagingCommands
    {
        protected readonly ISshCommands commands;
        protected readonly IMessagingFileManager fileManager;

        public MessagingRemoteCommands(
            ISshCommands commands,
            IMessagingFileManager fileManager,
            IAgentProcessCollector processCollector,
            bool developerMode)
            : base(processCollector, developerMode)
        {
            this.commands = commands;
            this.fileManager = fileManager;
        }

        public override async Task StartProcessAsync(
            AgentInfo info,
            int port,
            int timeout = 60000,
            StartOptions options = null)
        {
            tracer.UserInfo(Resources.MessagingCommands_Start_Info, info.DisplayName, port);
            var exeFile = await GetExeFileAsync(info).ConfigureAwait(false);

            // A null options value is replaced by StartOptions.Default before launch. The returned
            // information carries the session id and the output source that the polling loop below
            // uses.
            var information = await commands.StartProcessWithLaunchCtlAsync(
                exeFile: exeFile,
                port: port,
                developerMode: developerMode,
                timeout: timeout,
                options: options ?? StartOptions.Default)
                .ConfigureAwait(false);

            var sw = new Stopwatch();
            try
            {
                try
                {
                    sw.Start();
                    bool launched;
                    do 
                    {
                      // The deadline is checked before each poll, so the first check runs at once.
                      // With the default 60000 ms and 500 ms waits, the loop makes roughly 120
                      // checks, fewer if fetching output is slow, before throwing.
                      if (sw.ElapsedMilliseconds >= timeout) throw new TimeoutException(string.Format(Resources.MessagingCommands_Start_Timeout, info.DisplayName, timeout));
                      launched = await CheckRemoteProcessInitializationAsync(information, exeFile)
                      .ConfigureAwait(false);  

                      if (launched)
                      {
                          tracer.UserInfo(Resources.MessagingCommands_Start_Succeeded, info.DisplayName);
                      }
                      else
                      {
                          await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
                      }
                    }
                    while(!launched);
                }
                catch (Exception ex)
                {
                    // Timeouts and polling errors alike are rethrown as
                    // AgentInitializationException, keyed here by info.Name.
                    var errorMessage = string.Format(Resources.MessagingCommands_Start_Error, info.DisplayName);
                    throw new AgentInitializationException(info.Name, errorMessage, ex);
                }
            }
            finally { if(sw.IsRunning) sw.Stop(); }
        }

        /// <summary>
        /// A new GUID is drawn on every call, so each call returns a different folder under /tmp.
        /// </summary>
        protected override string GetTargetTempPath(AgentInfo info) =>
            "/tmp/" + info.Name + "-" + info.Version + "-" + Guid.NewGuid().ToString();

        protected override async Task<string> GetTargetInstallPathAsync(AgentInfo info)
        {
            var baseInstallPath = await GetBaseInstallPathAsync(info).ConfigureAwait(false);
            // Each agent version gets its own folder under the agent's base path.
            return PlatformPath.GetPathForUnix(Path.Combine(baseInstallPath, info.Version));
        }

        protected override Task<bool> DirectoryExistAsync(string path) =>
            commands.DirectoryExistsAsync(path);

        protected override Task CreateDirectoryAsync(string path) =>
            commands.CreateDirectoryAsync(path);

        protected override Task<IEnumerable<string>> GetDirectoryChecksumAsync(string path) =>
            commands.GetDirectoryChecksumAsync(path);

        protected override Task<bool> UploadFileAsync(Stream source, string targetPath)
        {
            // Uploads bypass the file manager's cache and progress logging.
            return fileManager.UploadFileAsync(source, targetPath, useCache: false, logProgress: false);
        }

        protected override Task UnzipAsync(string file, string targetPath) => commands.UnzipAsync(file, targetPath);

        protected override string GetTargetFile(string fileName, string targetPath) =>
            PlatformPath.GetPathForUnix(base.GetTargetFile(fileName, targetPath));

        protected async Task<bool> CheckRemoteProcessInitializationAsync(LaunchCtlProcessInformation information, string exeFile)
        {
            // Output is fetched again on each poll and checked against the session id issued at
            // launch.
            string output = await information.GetOutputAsync().ConfigureAwait(false);
            return CheckProcessInitialization(output, exeFile, information.SessionId);
        }

        protected override string GetXmaCacheDirectory() => 
            Path.Combine(base.GetXmaCacheDirectory(), "Remote");

        private async Task<string> GetBaseInstallPathAsync(AgentInfo info)
        {
            var baseMessagingPath = await commands.GetHomeDirectoryAsync().ConfigureAwait(false);
            // The home directory is first resolved on the host through SSH. Path.Combine uses the
            // local separator, so the result is converted for the Unix host.
            var baseAgentPath = Path.Combine(MessagingContext.GetXmaPath(baseMessagingPath), "Agents", info.Name);
            return PlatformPath.GetPathForUnix(baseAgentPath);
        }

        private async Task<string> GetExeFileAsync(AgentInfo info)
        {
            var installPath = await GetTargetInstallPathAsync(info).ConfigureAwait(false);
            // The exe path is joined with a literal slash rather than Path.Combine, which matches
            // the Unix form of the install path returned above.
            return installPath + "/" + info.Name + ".exe";
        }
    }
}
