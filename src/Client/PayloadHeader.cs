using System;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// Payload header
    /// </summary>
    public class PayloadHeader
    {
        /// <summary>
        /// Gets or sets correlation identifier
        /// </summary>
        /// <value>
        /// The correlation identifier
        /// </value>
        public Guid CorrelationId { get; set; }

        /// <summary>
        /// Gets or sets sender identifier
        /// </summary>
        /// <value>
        /// The sender identifier
        /// </value>
        public string SenderId { get; set; }

        /// <summary>
        /// Gets or sets the type of the payload.
        /// </summary>
        /// <value>
        /// The type of the payload.
        /// </value>
        public string PayloadTypeName { get; set; }
    }
}
