/*
 * Supplies SSH key details from file paths and a passphrase given at construction. The shorter
 * constructors chain into the three-argument one, passing null for the public key and the
 * passphrase.
 */
namespace Xamarin.Messaging.Ssh
{
	using System.IO;
	using System.Security;
	using System.Threading.Tasks;

	public class CustomSshInformationProvider : ISshInformationProvider
	{
		readonly string privateKeyFile;
		readonly string? publicKeyFile;
		readonly SecureString? passPhrase;

		public CustomSshInformationProvider (string privateKeyFile) : this (privateKeyFile, null)
		{
		}

		public CustomSshInformationProvider (string privateKeyFile, SecureString? passPhrase) : this (privateKeyFile, null, passPhrase)
		{ }

		public CustomSshInformationProvider (string privateKeyFile, string? publicKeyFile, SecureString? passPhrase)
		{
			this.privateKeyFile = privateKeyFile;
			this.publicKeyFile = publicKeyFile;
			this.passPhrase = passPhrase;
		}

		/// <summary>
		/// Checks only that the private key file exists; the public key path is not checked.
		/// </summary>
		public bool HasKeys() => File.Exists(GetPrivateKeyFile());

		/// <summary>
		/// Requires an existing private key file, a non-null passphrase, and a false result from
		/// the HasOpenSshKeys extension on this provider.
		/// </summary>
		public bool HasSupportedKeys () => HasKeys () && passPhrase is not null && !this.HasOpenSshKeys ();

		public string? GetPublicKeyFile() => publicKeyFile;

		public string GetPrivateKeyFile() => privateKeyFile;

		/// <summary>
		/// Returns an already completed task wrapping the stored passphrase, which may be null.
		/// </summary>
		public Task<SecureString?> GetPassPhraseAsync () => Task.FromResult (passPhrase);
	}
}
