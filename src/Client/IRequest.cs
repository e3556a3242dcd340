/*
 * Wraps a request's content; T is covariant, so an IRequest<string> converts to an
 * IRequest<object>.
 */
namespace Xamarin.Messaging.Client
{
	public interface IRequest<out T>
	{
		T Content { get; }
	}
}
