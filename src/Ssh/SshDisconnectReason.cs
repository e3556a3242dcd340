/*
 * Says whether an SSH session ended unexpectedly or through a deliberate disconnection.
 */
namespace Xamarin.Messaging.Ssh
{
	public enum SshDisconnectReason
	{
		Unexpected,
		Disconnection
	}
}
