/*
 * Supplies SSH key file paths, checks for available and supported keys, and an asynchronously
 * obtained pass phrase.
 */
using System.Security;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	public interface ISshInformationProvider
	{
		bool HasKeys ();
		bool HasSupportedKeys ();
		string GetPublicKeyFile ();
		string GetPrivateKeyFile ();
		Task<SecureString> GetPassPhraseAsync ();
	}
}
