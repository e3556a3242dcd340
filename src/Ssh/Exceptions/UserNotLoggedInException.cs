namespace Xamarin.Messaging.Ssh.Exceptions
{
	/// <summary>
	/// Raised when a process can't start because the user is not logged in on the server.
	/// </summary>
	public class UserNotLoggedInException : SshCommandException
	{
		/// <summary>
		/// Derives from SshCommandException, so handlers for command failures also catch this.
		/// </summary>
		public UserNotLoggedInException(string message) : base(message)
		{
		}
	}
}
