namespace Xamarin.Messaging.Exceptions
{
	using System;
	using System.Runtime.Serialization;

	/// <summary>
	/// <see cref="MessagingException"/> class extending <see cref="ApplicationException"/>.
	/// </summary>
	[Serializable]
	public class MessagingException : ApplicationException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MessagingException"/> class.
		/// </summary>
		public MessagingException ()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MessagingException"/> class.
		/// </summary>
		/// <param name="message">Message instance.</param>
		public MessagingException (string message) : base (message) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="MessagingException"/> class.
		/// </summary>
		/// <param name="message">Message instance.</param>
		/// <param name="innerException">Inner exception instance.</param>
		public MessagingException (string message, Exception innerException) : base (message, innerException) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="MessagingException"/> class. 
		/// </summary>
		protected MessagingException (SerializationInfo info, StreamingContext context)
			: base (info, context)
		{ }
	}
}
