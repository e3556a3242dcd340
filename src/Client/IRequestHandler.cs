/*
 * Describes request handlers: the non-generic base exposes the message and result types, and the
 * generic forms handle a message either with or without a typed result.
 */
using System.Threading.Tasks;
using System;
namespace Xamarin.Messaging.Client
{
	public interface IRequestHandler
	{
		Type MessageType { get; }
		Type ResultType { get; }
	}

	public interface IRequestHandler<TMessage> : IRequestHandler
	{
		Task HandleAsync(TMessage contract);
	}

	public interface IRequestHandler<TMessage, TResult> : IRequestHandler
	{
		Task<TResult> HandleAsync(TMessage contract);
	}
}
