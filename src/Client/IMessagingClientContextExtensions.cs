/*
 * Lets callers reply to requests whose types are known only as Type objects. It finds the client's
 * generic ReplyAsync through reflection, closes it over those types and invokes it. It also offers
 * a post that derives the topic from the request type.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    public static class IMessagingClientContextExtensions
    {
        internal static Task ReplyAsync(this IMessagingClient client, Type requestType, Type responseType, IRequest<object> request, Func<object> replyFunction)
        {
            var method = client.GetType()
                .GetMethods()
                .FirstOrDefault(x => {
                    // Picks the first two-parameter ReplyAsync on the client's runtime type that
                    // takes a Func<T>; if none exists, FirstOrDefault yields null and
                    // MakeGenericMethod throws a NullReferenceException.
                    if (x.Name == "ReplyAsync" && x.GetParameters().Length == 2)
                    {
                        return x.GetParameters()
                            .Any(p => p.ParameterType.IsGenericType &&
                                      p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>));
                    }

                    return false;
                })
                .MakeGenericMethod(new [] { requestType, responseType });

            // Exceptions thrown synchronously by the target arrive wrapped in a
            // TargetInvocationException, while faults of the returned Task stay inside the Task.
            return (Task)method.Invoke(client, new object[] { request, replyFunction.Adapt<object>(responseType) });
        }

        internal static Task ReplyAsync(this IMessagingClient client, Type requestType, IRequest<object> request, Action replyAction)
        {
            var method = client.GetType()
                .GetMethods()
                .FirstOrDefault(x => {
                    if (x.Name == "ReplyAsync" && x.GetParameters().Length == 2)
                    {
                        return x.GetParameters()
                                .Any(p => p.ParameterType == typeof(Action));
                    }

                    return false;
                })
                .MakeGenericMethod(new[] { requestType });

            return (Task)method.Invoke(client, new object[] { request, replyAction });
        }

        public static Task<TResponse> PostAsync<TRequest, TResponse>(this IMessagingClient client, TRequest request, bool retain = false)
            where TRequest : class
            where TResponse : class
        {
            return client.PostAsync<TRequest, TResponse>(request, typeof(TRequest).GetPublishTopic(), retain);
        }
    }
}
