/*
 * Lists why a messaging client connection ended: remote side, closed or error.
 */
namespace Xamarin.Messaging.Client
{
	public enum ClientDisconnectedReason
	{
		RemoteDisconnected,
		Closed,
		Error
	}
}
