using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Ssh.Exceptions
{
	/// <summary>
	/// Raised when an SSH command fails.
	/// </summary>
	public class SshCommandException : MessagingException
	{
		public SshCommandException(string message) : base(message)
		{
		}

		/// <summary>
		/// The constructor never sets this, so it stays null unless the thrower assigns it.
		/// </summary>
		public int? ErrorCode { get; set; }
	}
}
