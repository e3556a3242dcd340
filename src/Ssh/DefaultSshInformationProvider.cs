using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	public class DefaultSshInformationProvider : ISshInformationProvider
	{
		static readonly ITracer tracer = Tracer.Get<DefaultSshInformationProvider> ();

		public bool HasKeys() => File.Exists (GetPrivateKeyFile ());

		/// <summary>
		/// Keys count as supported only when the private key and the passphrase file both exist and
		/// the keys are not in OpenSSH format.
		/// </summary>
		public bool HasSupportedKeys()
		{
			if (HasKeys () && File.Exists (GetPassPhraseFile ())) {
				return !this.HasOpenSshKeys ();
			}

			return false;
		}

		/// <summary>
		/// Gets the public key file.
		/// </summary>
		/// <returns>Public Key path</returns>
		public string GetPublicKeyFile() => Path.Combine (GetLocalPath (), "id_rsa.pub");

		/// <summary>
		/// Gets the private key file.
		/// </summary>
		/// <returns>Private Key path</returns>
		public string GetPrivateKeyFile() => Path.Combine (GetLocalPath (), "id_rsa");
		
		/// <summary>
		/// Gets the pass phrase.
		/// </summary>
		/// <returns>The passphrase</returns>
		public async Task<SecureString> GetPassPhraseAsync ()
		{
			try {
				var passPhraseFile = GetPassPhraseFile ();

				// On first use a random GUID becomes the passphrase and is stored encrypted, so
				// later calls decrypt the same value.
				if (!File.Exists (passPhraseFile)) {
					var value = Guid.NewGuid().ToString ();
					var secureString = value.ToSecureString ();

					await SavePassPhraseAsync (secureString).ConfigureAwait (false);

					return secureString;
				}

				string encrypted;

				using (var streamReader = File.OpenText (passPhraseFile)) {
					encrypted = await streamReader
						.ReadToEndAsync()
						.ConfigureAwait (false);
				}

				SecureString passPhrase = await Task.Run (() => encrypted.Decrypt ())
					.ConfigureAwait (false);

				return passPhrase;
			} catch (Exception ex) {
				tracer.Error (ex, ex.Message);

				return new SecureString ();
			}
		}

		
		/// <summary>
		/// Gets the local path.
		/// </summary>
		/// <returns>The local path.</returns>
		static string GetLocalPath () => Path.Combine (
			Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData),
			"Xamarin",
			"MonoTouch"
		);

		/// <summary>
		/// Gets the pass phrase file.
		/// </summary>
		/// <returns>The pass phrase file.</returns>
		static string GetPassPhraseFile () => Path.Combine (GetLocalPath (), "passphrase.key");

		async Task SavePassPhraseAsync (SecureString passPhrase)
		{
			var encrypted = await Task
				.Run (() => passPhrase.Encrypt ())
				.ConfigureAwait (false);

			// The directory may not exist yet when the passphrase is saved before any key is
			// written.
			Directory.CreateDirectory (GetLocalPath ());

			// Only called when the file is absent, so OpenWrite starts on an empty file.
			using (var fileStream = File.OpenWrite (GetPassPhraseFile ()))
			using (var streamWriter = new StreamWriter (fileStream))
				await streamWriter
					.WriteAsync (encrypted)
					.ConfigureAwait (false);
		}
	}
}
