using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// Default implementation of the IRequestHandlerProvider.
	/// </summary>
	public class DefaultRequestHandlerProvider : IRequestHandlerProvider
	{
		private readonly IEnumerable<IRequestHandler> handlers;
		private readonly IEnumerable<MessagingPlatform> platforms;

		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="T:Xamarin.Messaging.Client.DefaultRequestHandlerProvider" /> class.
		/// </summary>
		/// <param name="handler">Request handler.</param>
		/// <param name="platforms">Platform.</param>
		/// <remarks>
		/// This constructor can be used when a specific handler is only for one platform.
		/// </remarks>
		public DefaultRequestHandlerProvider(IRequestHandler handler, params MessagingPlatform[] platforms)
			: this(new List<IRequestHandler> { handler }, platforms)
		{
		}

		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="T:Xamarin.Messaging.Client.DefaultRequestHandlerProvider" /> class.
		/// </summary>
		/// <param name="handlers">Request handlers.</param>
		/// <param name="platforms">Platform.</param>
		/// <remarks>
		/// This constructor can be used when a specific handler is only for one platform.
		/// </remarks>
		public DefaultRequestHandlerProvider(IEnumerable<IRequestHandler> handlers, params MessagingPlatform[] platforms)
		{
			// The sequence is stored as given rather than copied. Each call to GetRequestHandlers
			// hands out that same sequence.
			this.handlers = handlers;
			this.platforms = platforms;
		}

		/// <inheritdoc />
		public IEnumerable<IRequestHandler> GetRequestHandlers(MessagingPlatform platform)
		{
			// The filter is all-or-nothing: every handler is returned for a listed platform, none
			// otherwise. An empty platforms array matches nothing.
			return platforms.Contains(platform) ? handlers : Enumerable.Empty<IRequestHandler>();
		}
	}
}
