using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Ssh.Exceptions
{
	/// <summary>
	/// Raised when the root password is not accepted by sudo.
	/// </summary>
	public class SshRootAuthenticationException : MessagingException
	{
	}
}
