/*
 * Extension methods on ISshService that delete or checksum files and directories under a build
 * path on the remote server. Each method first asks the service's Commands for the server home
 * directory, then builds the remote path from it with PlatformPath.GetServerBuildPath, then runs a
 * single command on that path. The delete methods check that the target exists first, so a missing
 * target completes without error. Any exception is logged with the app name through the shared
 * tracer and rethrown.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Messaging.Ssh.Properties;
namespace Xamarin.Messaging.Ssh
{
    public static class ISshServiceExtensions
    {
        /// <summary>
        /// Shared by every method here and used only in their catch blocks.
        /// </summary>
        private static readonly ITracer tracer = Tracer.Get (typeof (ISshServiceExtensions));

        /// <summary>
        /// The lambda delays building the path until the home directory has been fetched inside the
        /// private helper.
        /// </summary>
        public static Task DeleteDirectoryAsync (this ISshService sshService, string appName, string sessionId, string path)
            => DeleteDirectoryAsync (sshService.Commands, (serverHomeDirectory) =>
                PlatformPath.GetServerBuildPath (serverHomeDirectory, appName, sessionId, path), appName);

        /// <summary>
        /// Targets the whole app build folder, with a path built from the home directory and
        /// appName alone.
        /// </summary>
        public static Task DeleteDirectoryAsync (this ISshService sshService, string appName)
            => DeleteDirectoryAsync (sshService.Commands, (serverHomeDirectory) =>
                PlatformPath.GetServerBuildPath (serverHomeDirectory, appName), appName);

        public static async Task DeleteFileAsync (this ISshService sshService, string appName, string sessionId, string path)
        {
            try {
                var sshCommands = sshService.Commands;
                var serverHomeDirectory =
                    await sshCommands.GetHomeDirectoryAsync ().ConfigureAwait (false);
                var serverBuildPath =
                    PlatformPath.GetServerBuildPath (serverHomeDirectory, appName, sessionId, path);

                var serverFileExists = await sshCommands.FileExistsAsync(serverBuildPath).ConfigureAwait (false);
                // Skips the delete when the file is absent, so deleting a missing file succeeds
                // quietly.
                if (serverFileExists)
                    await sshCommands.DeleteFileAsync (serverBuildPath).ConfigureAwait (false);
            } catch (Exception ex) {
                tracer.Error (ex, Resources.SshService_DeleteFile_Error, appName);
                // A bare throw keeps the original stack trace, so callers still see the failure
                // after it is logged.
                throw;
            }
        }

        public static async Task<IEnumerable<string>> GetDirectoryChecksumAsync(this ISshService sshService, string appName, string sessionId, string path)
        {
            try {
                var sshCommands = sshService.Commands;
                var serverHomeDirectory =
                    await sshCommands.GetHomeDirectoryAsync ().ConfigureAwait (false);
                var serverBuildPath =
                    PlatformPath.GetServerBuildPath (serverHomeDirectory, appName, sessionId, path);

                // The checksums come back from the command as they are, without filtering or
                // sorting.
                return await sshCommands.GetDirectoryChecksumAsync (serverBuildPath).ConfigureAwait (false);
            } catch (Exception ex) {
                tracer.Error (ex, Resources.SshService_DirectoryChecksum_Error, appName);
                throw;
            }
        }

        public static async Task<string> GetFileChecksumAsync(this ISshService sshService, string appName, string sessionId, string path)
        {
            try {
                var sshCommands = sshService.Commands;
                var serverHomeDirectory =
                    await sshCommands.GetHomeDirectoryAsync ().ConfigureAwait (false);
                var serverBuildPath =
                    PlatformPath.GetServerBuildPath (serverHomeDirectory, appName, sessionId, path);

                return await sshCommands.GetFileChecksumAsync (serverBuildPath).ConfigureAwait (false);
            } catch (Exception ex) {
                tracer.Error (ex, Resources.SshService_FileChecksum_Error, appName);
                throw;
            }
        }

        /// <summary>
        /// Both public directory overloads go through here. buildPathGetter turns the home
        /// directory into the target path, so each overload picks the path shape while the lookup,
        /// existence check and logging stay in one place.
        /// </summary>
        private static async Task DeleteDirectoryAsync (ISshCommands sshCommands, Func<string, string> buildPathGetter, string appName)
        {
            try {
                var serverHomeDirectory =
                    await sshCommands.GetHomeDirectoryAsync ().ConfigureAwait (false);
                var serverBuildPath = buildPathGetter.Invoke (serverHomeDirectory);

                var serverDirectoryExists =
                    await sshCommands.DirectoryExistsAsync (serverBuildPath).ConfigureAwait (false);
                if (serverDirectoryExists)
                    await sshCommands.DeleteDirectoryAsync (serverBuildPath).ConfigureAwait (false);
            } catch (Exception ex) {
                tracer.Error (ex, Resources.SshService_DeleteDirectory_Error, appName);
                throw;
            }
        }
    }
}
