/*
 * Lists message lifecycle states, including Handled, Received and Cancelled.
 */
namespace Xamarin.Messaging
{
	public enum MessageStatus
	{
		Sending,
		Handling,
		Handled,
		Received,
		Cancelled
	}
}
