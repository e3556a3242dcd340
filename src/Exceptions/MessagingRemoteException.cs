namespace Xamarin.Messaging.Exceptions
{
	using System;
	using System.Runtime.Serialization;

	/// <summary>
	/// <see cref="MessagingRemoteException"/> class extending <see cref="MessagingException"/>.
	/// Exceptions ocurred because of an error on the remote side.
	/// </summary>
	[Serializable]
	public class MessagingRemoteException : MessagingException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MessagingRemoteException"/> class.
		/// </summary>
		public MessagingRemoteException ()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MessagingRemoteException"/> class.
		/// </summary>
		/// <param name="message">Message instance.</param>
		public MessagingRemoteException (string message) : base (message) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="MessagingRemoteException"/> class.
		/// </summary>
		/// <param name="message">Message instance.</param>
		/// <param name="innerException">Inner exception instance.</param>
		public MessagingRemoteException (string message, Exception innerException) : base (message, innerException) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="MessagingRemoteException"/> class. 
		/// </summary>
		protected MessagingRemoteException (SerializationInfo info, StreamingContext context)
			: base (info, context)
		{ }
	}
}
