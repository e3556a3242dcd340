namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// Defines the basic <see cref="Xamarin.Messaging.Client.IMessagingClient"/> configuration values. 
    /// </summary>
    public class MessagingConfiguration
    {
        /// <summary>
        /// Default constructor to create a new instance of <see cref="Xamarin.Messaging.Client.MessagingConfiguration"/>.
        /// </summary>
        public MessagingConfiguration()
        {
            // Applied whenever a send operation does not specify its own priority.
            DefaultMessagePriority = MessagePriority.Medium;
            // Used whenever a wait for a response gives no explicit timeout.
            DefaultWaitingTimeoutSecs = 60; //1 min
            // On by default, so every sent message causes Ack/Nack traffic from client and server
            // unless a caller turns this off.
            ReportMessageStatus = true;
        }

        /// <summary>
        /// Gets or sets the default message priority to be considered when it is not specified upon a sending operation.
        /// </summary>
        /// <value>The default message priority.</value>
        public MessagePriority DefaultMessagePriority { get; set; }

        /// <summary>
        /// Gets or sets the default amount of seconds to wait for a response when no explicit timeout is specified. 
        /// </summary>
        /// <value>The default waiting timeout in seconds.</value>
        public int DefaultWaitingTimeoutSecs { get; set; }

        /// <summary>
        /// Tells if whenever a message is sent, it needs the status reporting to Client (sender) and Server. This is done by sending Ack/Nack from Client and Server.</summary>
        /// <value><c>true</c> if report message status; otherwise, <c>false</c>.</value>
        public bool ReportMessageStatus { get; set; }

    }
}
