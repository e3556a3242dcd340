namespace Xamarin.Messaging.Exceptions
{
	using System;
	using System.Runtime.Serialization;

	/// <summary>
	/// Exception thrown when the client has been disconnected
	/// </summary>
	public class ClientDisconnectedException : MessagingException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ClientDisconnectedException" /> class.
		/// </summary>
		public ClientDisconnectedException ()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ClientDisconnectedException" /> class.
		/// </summary>
		/// <param name="message">Error message.</param>
		public ClientDisconnectedException (string message) : base (message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ClientDisconnectedException" /> class.
		/// </summary>
		/// <param name="message">Error message.</param>
		/// <param name="innerException">Inner exception.</param>
		public ClientDisconnectedException (string message, Exception innerException) : base (message, innerException)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ClientDisconnectedException" /> class.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
		protected ClientDisconnectedException (SerializationInfo info, StreamingContext context) : base (info, context)
		{
		}
	}
}
