/*
 * Supplies the request handlers that apply to a given messaging platform.
 */
using System.Collections.Generic;
namespace Xamarin.Messaging.Client
{
	public interface IRequestHandlerProvider
	{
		IEnumerable<IRequestHandler> GetRequestHandlers(MessagingPlatform platform);
	}
}
