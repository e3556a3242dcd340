/*
 * Enumerates log entry severities: Warning is 0, Message 1 and Error 2.
 */
namespace Xamarin.Messaging.Build.Contracts
{
	public enum LogEntryType
	{
		Warning,
		Message,
		Error
	}
}
