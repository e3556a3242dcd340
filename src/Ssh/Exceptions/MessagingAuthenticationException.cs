/*
 * Keeps the inner cause of a failed SSH sign-in and records in UsingSshKeys whether SSH keys were
 * used for it.
 */
using System;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Ssh.Exceptions
{
	/// <summary>
	/// Raised when the SSH authentication fails.
	/// </summary>
	public class MessagingAuthenticationException : MessagingException
	{
		public MessagingAuthenticationException(string message, Exception innerException, bool usingSshKeys)
			: base(message, innerException) => UsingSshKeys = usingSshKeys;

		public bool UsingSshKeys { get; }
	}
}
