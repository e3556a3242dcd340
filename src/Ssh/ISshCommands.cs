using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// All paths refer to the server. Commands return their output as strings.
	/// </summary>
	public interface ISshCommands
	{
		/// <summary>
		/// Sudo output arrives as an observable of strings. The password is passed as a
		/// SecureString, never as a plain string.
		/// </summary>
		Task<IObservable<string>> RunSudoCommandAsync (string commandText, SecureString password);
		Task<string> RunBashCommandAsync (string commandText, bool logError = true);
		Task<string> RunCommandAsync (string commandText, bool logError = true);
		/// <summary>
		/// The Try forms report the outcome as a bool instead of returning output.
		/// </summary>
		Task<bool> TryRunCommandAsync (string commandText);
		/// <summary>
		/// Enumerates the files and directories inside the selected directory
		/// </summary>
		/// <param name="directory">Path to the selected directory.</param>
		/// <param name="recursive">Granularity of the enumeration.</param>
		/// <param name="filter">Optional bash filter. This is no a .NET regular expression filter; see 'find -H selecteddirectory -regex "pattern"' -</param>
		Task<IEnumerable<string>> EnumerateFilesAsync (string directory, bool recursive = true, string filter = null);
		/// <summary>
		/// Enumerates the directories inside the selected directory
		/// </summary>
		/// <param name="directory">Path to the selected directory.</param>
		/// <param name="filter">Optional bash filter. This is no a .NET regular expression filter; see 'find -H selecteddirectory -regex "pattern"' -</param>
		Task<IEnumerable<string>> EnumerateDirectoriesAsync (string directory, string filter = null);
		/// <summary>
		/// Compare these checksums only with values from the same command on the server.
		/// </summary>
		Task<string> GetFileChecksumAsync (string file);
		/// <summary>
		/// Returns one entry per item found in the directory.
		/// </summary>
		Task<IEnumerable<string>> GetDirectoryChecksumAsync (string directory);
		Task<bool> DirectoryExistsAsync (string path);
		Task<bool> FileExistsAsync (string file);
		/// <summary>
		/// A bool variant of CopyFileAsync for callers that only need to know whether the copy
		/// succeeded.
		/// </summary>
		Task<bool> TryCopyFileAsync (string source, string destination);
		Task CopyFileAsync (string source, string destination);
		/// <summary>
		/// A bool variant of CopyDirectoryAsync.
		/// </summary>
		Task<bool> TryCopyDirectoryAsync (string source, string destination);
		Task CopyDirectoryAsync (string source, string destination);
		Task CreateDirectoryAsync (string path);
		Task DeleteDirectoryAsync (string path);
		Task DeleteFileAsync (string file);
		/// <summary>
		/// Returns the environment variable HOME
		/// </summary>
		/// <returns>The HOME environment variable.</returns>
		Task<string> GetHomeDirectoryAsync ();
		Task UnzipAsync (string file, string destinationFolder);
		Task OpenAsync (string file);
		Task SetEnvVarAsync (string var, string value);
		Task UnsetEnvVarAsync (string var);
		/// <summary>
		/// Starts the executable through launchctl and returns the process information for it.
		/// </summary>
		Task<LaunchCtlProcessInformation> StartProcessWithLaunchCtlAsync (string exeFile, int port, bool developerMode, int timeout, StartOptions options);
		Task<bool> IsMonoInstalledAsync ();
		/// <summary>
		/// debugPort defaults to -1, which is outside the 0 to 65535 port range and marks that no
		/// debug port was given.
		/// </summary>
		Task StartProcessWithMonoAsync (string exeFile, int debugPort = -1, string envVars = null);
		Task<string> GetMonoDirectoryAsync ();
		Task<string> GetMonoVersionAsync ();
		/// <summary>
		/// Gives the server path of filename in the package cache.
		/// </summary>
		Task<string> GetCachePackagePathAsync (string filename);
		/// <summary>
		/// Refreshes the modification time of the specified file.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="filename">File name.</param>
		Task TouchAsync (string filename);
	}
}
