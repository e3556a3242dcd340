/*
 * Installs an agent's zip package on a target and verifies it by comparing per-file hashes.
 * InstallAsync finds the local zip and asks the subclass for temp and install paths. It skips all
 * work when the installed files already match; otherwise it uploads, unzips and can recheck. The
 * local hash list is cached on disk per package name and version, and is rebuilt by extracting the
 * zip into a temp cache folder when the cache is missing or not newer than the zip. Subclasses
 * supply directory checks, upload, remote unzip and remote hashing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Ssh.Properties;

using Tracer = System.Diagnostics.Tracer;

namespace Xamarin.Messaging.Ssh
{
	public abstract class MessagingCommands
	{
		protected readonly IAgentProcessCollector processCollector;
		protected readonly bool developerMode;

		public MessagingCommands(IAgentProcessCollector processCollector, bool developerMode)
		{
			this.processCollector = processCollector;
			this.developerMode = developerMode;

			// ZipPath defaults to the folder holding this assembly, which GetZipFilePath searches
			// first.
			ZipPath = Path.GetDirectoryName (typeof (MessagingCommands).Assembly.Location);
		}

		public string ZipPath { get; set; }
		public abstract Task StartProcessAsync (AgentInfo info, int port, int timeout = 60000, StartOptions options = null);

		public async Task InstallAsync (AgentInfo info, bool checkIntegrity = true)
		{
			try {
				tracer.UserInfo (Resources.MessagingCommands_Install_Info, info.DisplayName);
				var zipFile = GetZipFilePath (info);
				var targetFolder = GetTargetTempPath (info);
				var installPath = await GetTargetInstallPathAsync (info).ConfigureAwait (false);
				// If the install directory already holds every hash from the local zip, upload and
				// extraction are skipped entirely.
				var integrity = await VerifyZipFileInstallationAsync (zipFile, installPath, info.Version).ConfigureAwait (false);
				if (!integrity) {
					// The temp folder must exist before UploadFileAsync writes the zip into it.
					await CheckTargetInstallationDirectoryAsync (targetFolder).ConfigureAwait (false);
					var uploaded = await CopyFileAsync (zipFile, targetFolder).ConfigureAwait (false);
					if (!uploaded)
						throw new MessagingException (String.Format (Resources.MessagingCommands_Upload_Error, zipFile, targetFolder));

					var targetFile = GetTargetFile (Path.GetFileName (zipFile), targetFolder);
					tracer.Verbose (Resources.MessagingCommands_Upload_Unzipping, targetFile, installPath);
					await CheckTargetInstallationDirectoryAsync (installPath).ConfigureAwait (false);
					await UnzipAsync (targetFile, installPath).ConfigureAwait (false);

					if (checkIntegrity) {
						// This reruns the same comparison against the freshly extracted files;
						// with checkIntegrity false, the extraction is not verified.
						var integrityAfterExtraction = await VerifyZipFileInstallationAsync (zipFile, installPath, info.Version).ConfigureAwait (false);
						if (!integrityAfterExtraction)
							throw new MessagingException (string.Format (Resources.MessagingCommands_Verify_Checksum_Failed, zipFile, installPath));
					}
				}
			} catch (Exception e) {
				// Every failure, including the MessagingExceptions thrown above, is rewrapped with
				// the agent's display name, and the original becomes the inner exception.
				throw new Exceptions.AgentInstallationException (info.DisplayName, string.Format (Resources.MessagingCommands_Install_Failed, info.DisplayName), e);
			}
		}

		/// <summary>
		/// Any exception is logged and turned into false, the same result as a hash mismatch or a
		/// missing install directory.
		/// </summary>
		public async Task<bool> VerifyInstallationAsync (AgentInfo info)
		{
			try {
				tracer.UserInfo (Resources.MessagingCommands_Check_Info, info.DisplayName);
				var zipFile = GetZipFilePath (info);
				var installPath = await GetTargetInstallPathAsync (info).ConfigureAwait (false);
				return await VerifyZipFileInstallationAsync (zipFile, installPath, info.Version).ConfigureAwait (false);
			} catch (Exception e) {
				tracer.UserError (e, Resources.MessagingCommands_Check_Error, info.DisplayName);
				return false;
			}
		}

		string GetZipFilePath (AgentInfo info)
		{
			var assemblyName = info.Name + ".zip";

			// where developer is building (or not)
			var assemblyFile = Path.Combine (ZipPath, assemblyName);

			// This falls back to the application base directory. If neither file exists, the
			// ZipPath candidate is still returned, and opening it later throws.
			if (!File.Exists (assemblyFile)) {
				var binFile = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, assemblyName);
				if (File.Exists (binFile))
					assemblyFile = binFile;
			}

			return assemblyFile;
		}

		protected abstract string GetTargetTempPath (AgentInfo info);

		/// <summary>
		/// Both the upload target and the file passed to UnzipAsync are named through this method,
		/// so the two always agree.
		/// </summary>
		protected virtual string GetTargetFile (string fileName, string targetPath)
		{
			return Path.Combine (targetPath, fileName);
		}

		protected abstract Task<string> GetTargetInstallPathAsync (AgentInfo info);

		protected abstract Task<bool> DirectoryExistAsync (string path);

		protected abstract Task CreateDirectoryAsync (string path);

		/// <summary>
		/// The directory is created only when the subclass reports it absent; an existing directory
		/// is left as is.
		/// </summary>
		async Task CheckTargetInstallationDirectoryAsync (string targetPath)
		{
			var directoryExist = await DirectoryExistAsync (targetPath).ConfigureAwait (false);
			if (!directoryExist) {
				tracer.Verbose (Resources.MessagingCommands_Upload_CreatingDir, targetPath);
				await CreateDirectoryAsync (targetPath).ConfigureAwait (false);
			}
		}

		protected abstract Task<IEnumerable<string>> GetDirectoryChecksumAsync (string path);

		async Task<bool> CopyFileAsync (string file, string destinationPath)
		{
			using (var source = new FileStream (file, FileMode.Open, FileAccess.Read)) {
				tracer.Verbose (Resources.MessagingCommands_Upload_Starting, file, destinationPath);
				var targetFile = GetTargetFile (Path.GetFileName (file), destinationPath);
				var uploaded = await UploadFileAsync (source, targetFile).ConfigureAwait (false);
				return uploaded;
			}
		}

		protected abstract Task<bool> UploadFileAsync (Stream source, string targetPath);

		/// <summary>
		/// The result is true only when the install directory exists, both hash lists are non-empty
		/// and every local hash appears in the remote list. Extra remote files, order and
		/// duplicates are ignored.
		/// </summary>
		protected async Task<bool> VerifyZipFileInstallationAsync (string zipFile, string installPath, string version)
		{
			try {
				var serverDirectoryExist = await DirectoryExistAsync (installPath).ConfigureAwait (false);
				if (!serverDirectoryExist) {
					tracer.Info (Resources.MessagingCommands_ServerChecksum_ServerNotExists, installPath);
					return false;
				}
				var targetDirectoryChecksumEntries = await GetDirectoryChecksumAsync (installPath).ConfigureAwait (false);
				if (!targetDirectoryChecksumEntries.Any ()) {
					tracer.Warn (Resources.MessagingCommands_ServerChecksum_CantVerify, installPath);
					return false;
				}
				var zipFileChecksumEntries = GetZipFileChecksum (zipFile, version);
				if (zipFileChecksumEntries == null || !zipFileChecksumEntries.Any ()) {
					tracer.Warn (Resources.MessagingCommands_LocalChecksum_CantVerify, zipFile);
					return false;
				}
				// The comparison ignores case. For example, local {a1, B2} against remote {A1, b2,
				// c3} gives true, while local {a1, d4} gives false.
				var checksum = zipFileChecksumEntries.All (s => targetDirectoryChecksumEntries.Any (t => t.ToLowerInvariant () == s.ToLowerInvariant ()));
				if (checksum)
					tracer.Verbose (Resources.MessagingCommands_Verify_Checksum_Succeeded, installPath);
				else
					tracer.UserWarn (Resources.MessagingCommands_Verify_Checksum_Failed, zipFile, installPath);
				return checksum;
			}
			catch (Exception e)
			{
				tracer.Error (e, Resources.MessagingCommands_Verify_Error, zipFile);
				return false;
			}
		}

		IEnumerable<string> GetZipFileChecksum(string zipFile, string version)
		{
			var name = Path.GetFileNameWithoutExtension (zipFile);
			var checksumFileName = GetLocalChecksumFileName (name, version);
			// The cached list is used only when the checksum file is strictly newer than the zip;
			// equal timestamps cause a recompute.
			if (File.Exists (checksumFileName) && File.GetLastWriteTimeUtc (zipFile) < File.GetLastWriteTimeUtc (checksumFileName))
				return File.ReadLines (checksumFileName);

			tracer.Verbose (Resources.MessagingCommands_LocalChecksum_Computing, zipFile);

			var tempName = name + ".Temp";
			// The extraction goes to <cache>/<name>.Temp/<version>, and the whole .Temp root is
			// deleted once the hashes are saved.
			var tempRootDir = this.GetXmaCacheDirectory (tempName);
			var unzippedDirectory = GetUnzippedDirectory (zipFile, version, tempRootDir);

			var checksumEntries = GetChecksumEntries (unzippedDirectory);

			// The checksum cache is written before the temp folder is removed, so the next call
			// with an unchanged zip reads the file instead of extracting.
			File.WriteAllLines (checksumFileName, checksumEntries);

			// clean temp directory
			Directory.Delete (tempRootDir, true);

			return checksumEntries;
		}

		/// <summary>
		/// Every file under path is hashed recursively, except those whose extension is exactly
		/// ".config". The files are sorted by full path, and each gives one hash string.
		/// </summary>
		protected IEnumerable<string> GetChecksumEntries(string path)
		{
			var entries = new List<string> ();
			using (var hashAlgorithm = Hash.GetAlgorithm ()) {
				var fileEntries = Directory.GetFiles (path, "*", SearchOption.AllDirectories)
					.Where (f => Path.GetExtension (f) != ".config")
					.OrderBy (f => f);

				foreach (var file in fileEntries) {
					using (var stream = new FileStream (file, FileMode.Open, FileAccess.Read)) {
						entries.Add (hashAlgorithm.ComputeHashAsString (stream));
					}
				}
			}
			return entries;
		}

		string GetUnzippedDirectory(string file, string version, string rootDirectory)
		{
			// A leftover folder for this version is removed first, so stale files from an earlier
			// extraction are not hashed.
			var unzipPath = Path.Combine (rootDirectory, version);
			if (Directory.Exists (unzipPath))
				Directory.Delete (unzipPath, true);

			tracer.Verbose (Resources.MessagingCommands_Unzip_Local_File, file, unzipPath);
			using (var zip = new ZipFile (file)) {
				zip.Unzip (unzipPath);
			}

			return unzipPath;
		}

		protected abstract Task UnzipAsync (string file, string targetPath);

		protected bool CheckProcessInitialization (string output, string exeFile, string sessionId)
		{
			if (string.IsNullOrEmpty (output))
				return false;

			// The digits right after "AgentProcessId:" are taken as the process id. For example,
			// "AgentProcessId:4312 ready" gives 4312 to the collector. This runs before the
			// failure check, so the process is recorded even when startup reports failure.
			if (output.Contains ("AgentProcessId:") && int.TryParse (new string (output.Substring (output.IndexOf ("AgentProcessId:") + "AgentProcessId:".Length).TakeWhile (char.IsDigit).ToArray ()), out var pid))
				processCollector.CollectAgentProcess (pid);

			// The session's failure marker is checked before the success marker and throws with
			// the whole output as the message.
			if (output.Contains (MessagingContext.GetProcessFailedMessage (sessionId)))
				throw new MessagingException (output);

			if (output.Contains (MessagingContext.GetProcessInitializedMessage (sessionId))) {
				tracer.Verbose (Resources.MessagingCommands_ProcessInitialization_Successfully, exeFile);
				return true;
			}
			// False means neither the success nor the failure marker for this session is in the
			// output.
			return false;
		}

		protected virtual string GetXmaCacheDirectory ()
		{
			// The cache root sits under the system temp path; subclasses may override it, and the
			// checksum files and temp extractions follow.
			return Path.Combine (Path.GetTempPath (), @"Xamarin", @"XMA");
		}

		protected string GetXmaCacheDirectory (string name)
		{
			return Path.Combine (GetXmaCacheDirectory(), name);
		}

		string GetLocalChecksumFileName (string name, string version)
		{
			var targetPath = this.GetXmaCacheDirectory ();
			// For example, name "Agent" and version "1.2" give "Agent.1.2.checksum" in the cache
			// root.
			return Path.Combine (targetPath, string.Format ("{0}.{1}.checksum", name, version));
		}

		/// <summary>
		/// One static tracer is shared by every instance and subclass.
		/// </summary>
		protected static readonly System.Diagnostics.ITracer tracer = Tracer.Get<MessagingCommands> ();
	}
}
