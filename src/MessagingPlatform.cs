/*
 * Identifies a messaging platform; Unknown is the default value 0.
 */
namespace Xamarin.Messaging
{
	public enum MessagingPlatform
	{
		Unknown,
		Mac,
		Windows
	}
}
