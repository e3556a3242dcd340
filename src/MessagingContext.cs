/*
 * Holds process-wide static settings (parent process id, version, version info, instance id, logs
 * path) that the setters fill and the getters read. Most getters have fallbacks, so calling a
 * setter after a value has been read changes later results only. It also derives a tree of cache,
 * key, runtime, build and log folders from a Library root that depends on the platform or on an
 * explicit home directory. Fixed SSH and messaging timeouts, the last-will topic and the process
 * status strings live here too.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xamarin.Messaging.Properties;

namespace Xamarin.Messaging
{
    public class MessagingContext
    {
        /// <summary>
        /// Null means GetParentProcess reports the current process id instead.
        /// </summary>
        static string parentProcessId;
        static string currentVersion;
        static string currentVersionInfo;
        /// <summary>
        /// Null or empty means GetLogsPath derives the folder from the Library root.
        /// </summary>
        static string logsPath;
        /// <summary>
        /// GetInstanceId has no fallback, so it stays null until SetVersion runs.
        /// </summary>
        static string currentInstanceId;

        public const int SSHDefaultPort = 22;

        public static readonly TimeSpan SSHKeepAliveInterval = TimeSpan.FromSeconds(30);

        public static readonly TimeSpan MessagingDisconnectTimeout = TimeSpan.FromMilliseconds(5000);

        public static readonly string LastWillTopic = "xma/last-will";

        public static void SetParentProcess(string processId) =>
            parentProcessId = processId;

        public static void SetVersion(string version, string versionInfo = null, string instanceId = null)
        {
            currentVersion = version;
            // Both fall back to version, not to the assembly attributes: SetVersion("1.2") makes
            // version info and instance id "1.2" as well.
            currentVersionInfo = versionInfo ?? version;
            currentInstanceId = instanceId ?? version;
        }

        public static void SetLogsPath(string path) =>
            logsPath = path;

        /// <summary>
        /// With home "/h" on Unix this gives "/h/Library/Caches/Xamarin", and GetXmaKeysPath then
        /// gives "/h/Library/Caches/Xamarin/XMA/Keys".
        /// </summary>
        public static string GetXamarinPath(string homeDirectory = null) =>
            Path.Combine(GetLibraryPath(homeDirectory), "Caches", "Xamarin");

        public static string GetXmaPath(string homeDirectory = null) =>
            Path.Combine(GetXamarinPath(homeDirectory), "XMA");

        public static string GetXmaCachePath(string homeDirectory = null) =>
            Path.Combine(GetXmaPath(homeDirectory), "Cache");

        public static string GetXmaKeysPath(string homeDirectory = null) =>
            Path.Combine(GetXmaPath(homeDirectory), "Keys");

        public static string GetXmaRuntimesPath(string homeDirectory = null) =>
            Path.Combine(GetXmaPath(homeDirectory), "Runtimes");

        public static string GetXmaMonoRuntimePath(string homeDirectory = null) =>
            Path.Combine(GetXmaRuntimesPath(homeDirectory), "mono");

        public static string GetBuildPath(string homeDirectory = null) =>
            Path.Combine(GetXamarinPath(homeDirectory), "mtbs", "builds");

        public static string GetCachePackagesPath(string homeDirectory = null) =>
            Path.Combine(GetLibraryPath(homeDirectory), "Caches", "VisualStudio", "8.0", "TempDownload");

        public static string GetLogsPath(string homeDirectory = null)
        {
            // A path set through SetLogsPath wins even when the caller passes a homeDirectory.
            if (!string.IsNullOrEmpty(logsPath))
                return logsPath;
            return Path.Combine(GetLibraryPath(homeDirectory), "Logs");
        }

        public static string GetXmaLogsPath(string homeDirectory = null, string version = null)
        {
            // With no version passed after SetVersion("1.2"), the result ends in
            // "Logs/Xamarin.Messaging-1.2".
            var xmaVersion = string.IsNullOrEmpty(version) ? GetVersion() : version;
            return Path.Combine(GetLogsPath(homeDirectory), $"Xamarin.Messaging-{xmaVersion}");
        }

        public static string GetParentProcess()
        {
            var id = parentProcessId;
            // The fallback is not cached, so each call asks the process again.
            if (id == null) {
                var currentProcess = Process.GetCurrentProcess();
                id = currentProcess.Id.ToString();
            }
            return id;
        }

        public static string GetInstanceId() =>
            currentInstanceId;

        public static string GetVersion() =>
            currentVersion ?? ThisAssembly.Version;

        public static string GetVersionInfo() =>
            currentVersionInfo ?? ThisAssembly.InformationalVersion;

        /// <summary>
        /// The client id fills the placeholder in a format string taken from resources.
        /// </summary>
        public static string GetLastWillMessage(string clientId) =>
            string.Format(Resources.MessagingConstants_LastWillMessage, clientId);

        /// <summary>
        /// A null session id gives "XMA-Initialized-" with nothing after it.
        /// </summary>
        public static string GetProcessInitializedMessage(string sessionId) =>
            "XMA-Initialized-" + (sessionId ?? string.Empty);

        public static string GetProcessFailedMessage(string sessionId) =>
            "XMA-Failed-" + (sessionId ?? string.Empty);

        static string GetLibraryPath(string homeDirectory)
        {
            // An explicit home directory takes priority over both platform branches: "/h" gives
            // "/h/Library".
            if (!string.IsNullOrEmpty(homeDirectory))
                return Path.Combine(homeDirectory, "Library");
            // On Unix-like systems the Library folder sits under the MyDocuments special folder.
            if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "Library");
            // On other platforms the Library-based paths all fall under
            // LocalApplicationData\Xamarin\iOS.
            return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Xamarin",
                    "iOS");
        }
    }
}
