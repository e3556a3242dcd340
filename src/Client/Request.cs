using System;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// Request implementation
    /// </summary>
    /// <typeparam name="T">Request content type</typeparam>
    /// <seealso cref="IRequest{T}" />
    internal class Request<T> : IRequest<T>
    {
        /// <summary>
        /// Gets client identifier
        /// </summary>
        /// <value>
        /// The sender identifier
        /// </value>
        public string SenderId { get; set; }

        /// <summary>
        /// Gets response topic
        /// </summary>
        /// <value>
        /// The response topic
        /// </value>
        public string Topic { get; set; }

        /// <summary>
        /// Gets request correlation identifier
        /// </summary>
        /// <value>
        /// The correlation identifier
        /// </value>
        public Guid CorrelationId { get; set; }

        /// <summary>
        /// Gets request content
        /// </summary>
        /// <value>
        /// The request.
        /// </value>
        public T Content { get; set; }
    }
}
