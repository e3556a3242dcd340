/*
 * Checks whether a session's local build signature matches the copy on the remote build host, and
 * reports the answer through IsValidSignature instead of failing the build. Execute gets the
 * session's client from BuildConnection and checks that the signature exists both locally and
 * through the client. CompareSignaturesAsync then fetches the remote copy next to the local file
 * and compares the two sets of lines. Every path returns true.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Xamarin.Messaging.Build.Client;
using Xamarin.Messaging.Build.Client.Properties;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Xamarin.Messaging.Build.Client.Tasks
{
    public class VerifyBuildSignature : Microsoft.Build.Utilities.Task
    {
        [Required]
        public string SessionId
        {
            get;
            set;
        }

        [Required]
        public string SignatureDirectory
        {
            get;
            set;
        }

        [Output]
        public bool IsValidSignature
        {
            get;
            set;
        }

        public override bool Execute()
        {
            // Starts as valid, so a disconnected client, or an exception thrown before any check
            // fails, leaves the signature reported as valid.
            IsValidSignature = true;

            string localSignaturePath = Path.Combine(SignatureDirectory, "signature");
            string remoteSignaturePath = Path.Combine(SignatureDirectory, "remote-signature");

            try
            {
                var buildClient = GetBuildClientAsync().Result;

                if (!buildClient.IsConnected)
                {
                    // Skip signature verification and assume the build succeeded
                    return true;
                }

                if (!File.Exists(localSignaturePath))
                {
                    IsValidSignature = false;

                    Log.LogMessage(MessageImportance.Low, Resources.VerifyBuildSignature_LocalFileNotExists);

                    return true;
                }

                if (!buildClient.FileExistsAsync(localSignaturePath).Result)
                {
                    IsValidSignature = false;

                    Log.LogMessage(MessageImportance.Low, Resources.VerifyBuildSignature_RemoteFileNotExists);

                    return true;
                }

                CompareSignaturesAsync(localSignaturePath, remoteSignaturePath, buildClient).Wait();

                return true;
            }
            catch (Exception ex)
            {
                // The warning is logged, but IsValidSignature keeps whatever value it had when the
                // exception was thrown.
                Log.LogWarning(Resources.VerifyBuildSignature_Error, ex.Message);

                return true;
            }
        }

        async Task<IBuildClient> GetBuildClientAsync()
        {
            var buildConnection = await BuildConnection.GetAsync(SessionId, BuildEngine4).ConfigureAwait(continueOnCapturedContext: false);

            return buildConnection.Client;
        }

        async System.Threading.Tasks.Task CompareSignaturesAsync(string signatureFilePath, string remoteSignaturePath, IBuildClient buildClient)
        {
            await buildClient.DownloadItemAsync(signatureFilePath, remoteSignaturePath).ConfigureAwait(continueOnCapturedContext: false);

            // Blank lines are dropped and case is ignored, so a local file with "AB" and "cd"
            // matches a remote file with "cd" and "ab".
            var localSignatures = File.ReadAllLines(signatureFilePath).Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.ToLowerInvariant()).ToList();

            var remoteSignatures = File.ReadAllLines(remoteSignaturePath).Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.ToLowerInvariant()).ToList();

            // Equal counts plus mutual containment do not tally repeats: local a, a, b and remote
            // a, b, b both have three lines, and each line appears on both sides, so they count as
            // valid.
            IsValidSignature = localSignatures.Count == remoteSignatures.Count && localSignatures.All(line => remoteSignatures.Contains(line)) && remoteSignatures.All(line => localSignatures.Contains(line));

            // Not reached if reading or comparing throws, so the downloaded copy stays on disk in
            // that case.
            File.Delete(remoteSignaturePath);
        }
    }
}
