namespace Xamarin.Messaging.Exceptions
{
	using System;
	using System.Runtime.Serialization;
	using Xamarin.Messaging.Properties;

	/// <summary>
	/// Exception thrown when a topic has no receiver
	/// </summary>
	[Serializable]
	public class ReceiverNotFoundException : MessagingException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ReceiverNotFoundException"/> class.
		/// </summary>
		/// <param name="topic">Topics.</param>
		public ReceiverNotFoundException (string topic) : this (topic, string.Format (Resources.ReceiverNotFoundException_Message, topic)) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="ReceiverNotFoundException"/> class.
		/// </summary>
		/// <param name="topic">Topics.</param>
		/// <param name="message">Message.</param>
		public ReceiverNotFoundException (string topic, string message) : base (message)
		{
			// The topic is kept apart from the message so handlers can read it without parsing the
			// formatted text.
			Topic = topic;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ReceiverNotFoundException"/> class.
		/// </summary>
		/// <param name="topic">Topics.</param>
		/// <param name="message">Message</param>
		/// <param name="innerException">Inner exception.</param>
		public ReceiverNotFoundException (string topic, string message, Exception innerException) : base (message, innerException)
		{
			// This sets Topic the same way as the two-argument constructor, so both paths expose
			// the same property.
			Topic = topic;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="T:ReceiverNotFoundException"/> class.
		/// </summary>
		protected ReceiverNotFoundException (SerializationInfo info, StreamingContext context)
			: base (info, context)
		{ }

		/// <summary>
		/// Gets or sets the topics.
		/// </summary>
		/// <value>The topics.</value>
		public string Topic {
			// The public setter lets the topic be changed after the exception is constructed.
			get;
			set;
		}
	}
}
