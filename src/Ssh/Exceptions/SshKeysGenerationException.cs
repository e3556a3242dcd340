using System;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Ssh.Exceptions
{
	/// <summary>
	/// Raised when the SSH keys can't be generated or installed.
	/// </summary>
	public class SshKeysGenerationException : MessagingException
	{
		/// <summary>
		/// The inner exception is optional and defaults to null.
		/// </summary>
		public SshKeysGenerationException(string message, Exception innerException = null) : base(message, innerException)
		{
		}
	}
}
