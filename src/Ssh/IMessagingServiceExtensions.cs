using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// I messaging service extensions required to simply interop between secure and text storage.
	/// </summary>
	public static class IMessagingServiceExtensions
	{
		/// <summary>
		/// The password is wrapped in a factory, so the SecureString is only created when the
		/// service invokes it.
		/// </summary>
		public static Task<ConnectionResult> ConnectAsync (
			this IMessagingService messagingService,
			string address,
			string user,
			string password,
			ConnectionSettings settings,
			CancellationToken cancellationToken) => messagingService.ConnectAsync (
				address,
				user,
				() => password.ToSecureString (),
				settings,
				cancellationToken
			);
	}
}
