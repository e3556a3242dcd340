/*
 * Subscribes handler objects to a messaging client's plain-message and request streams, and keeps
 * every subscription so that disposal can tear them all down. Handlers arrive one at a time or by
 * scanning an assembly. Both paths find the handler's closed generic base type and choose a
 * generic RegisterHandlerAsync overload from the number of its type arguments. They then call that
 * overload through reflection. A one-argument handler gets two subscriptions, one for plain
 * messages and one for requests that are replied to, while a two-argument handler gets only the
 * request subscription; exceptions thrown by handlers are traced rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// Provides functionality for registering and unregistering message handlers.
    /// </summary>
    public class MessageHandlerManager : IDisposable
    {
        /// <summary>
        /// Static, so one tracer is shared by every manager instance.
        /// </summary>
        static readonly ITracer tracer = Tracer.Get<MessageHandlerManager>();

        /// <summary>
        /// Holds every subscription created by a successful registration; Dispose disposes each one
        /// to stop delivery to the handlers.
        /// </summary>
        readonly IList<IDisposable> handlerSubscriptions;
        /// <summary>
        /// Handlers are added only after all of their subscriptions exist, and this list is exposed
        /// read-only through RequestHandlers.
        /// </summary>
        readonly List<IRequestHandler> requestHandlers;

        /// <summary>
        /// Set only by Dispose(true); the generic registration overloads check it before
        /// subscribing.
        /// </summary>
        bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageHandlerManager"/> class.
        /// </summary>
        /// <param name="client">Client.</param>
        public MessageHandlerManager(IMessagingClient client)
        {
            handlerSubscriptions = new List<IDisposable>();
            requestHandlers = new List<IRequestHandler>();

            Client = client;
            NotifyHandlerExecutionStatus = false;
        }

        /// <summary>
        /// Gets the messaging client.
        /// </summary>
        /// <value>The client.</value>
        public IMessagingClient Client { get; }

        /// <summary>
        /// Gets or sets a value indicating whether an event should be published when a 
        /// message is received that has been handled.
        /// </summary>
        /// <value>
        /// <c>true</c> if notifying handled message; otherwise, <c>false</c>.
        /// </value>
        public bool NotifyHandlerExecutionStatus { get; set; }

        /// <summary>
        /// Gets the request handlers.
        /// </summary>
        /// <value>The request handlers.</value>
        public IEnumerable<IRequestHandler> RequestHandlers => requestHandlers.AsReadOnly();

        /// <summary>
        /// Registers the handlers defined in the assembly.
        /// </summary>
        /// <returns>The handlers async.</returns>
        /// <param name="assembly">Assembly.</param>
        public async Task<bool> RegisterHandlersAsync(Assembly assembly)
        {
            // Keeps every type in the assembly that is assignable to IRequestHandler, and each one
            // is instantiated below.
            var types = assembly.GetTypes()
                                .Where(type => typeof(IRequestHandler).IsAssignableFrom(type));

            // Starts true and is ANDed with each registration result, so a single failure makes
            // the whole call return false while the remaining types are still registered.
            var result = true;

            foreach (var type in types)
            {
                var genericType = GetGenericType(type);

                // A type with no closed generic type in its base-class chain cannot supply type
                // arguments, so it is skipped and counted as a failure.
                if (genericType == null)
                {
                    result = false;
                    continue;
                }

                // For example, a handler deriving from Base<Foo> yields [Foo], and one deriving
                // from Base<Foo, Bar> yields [Foo, Bar].
                var genericArguments = genericType.GetGenericArguments();

                // The generic overloads are told apart by their first parameter's name: the
                // one-argument overload uses messageHandler and the two-argument overload uses
                // requestHandler. The non-generic overload names its parameter handler, so it is
                // never matched here.
                var parameterName = genericArguments.Length == 1
                                    ? "messageHandler"
                                    : "requestHandler";

                // Closes the chosen overload over the handler's type arguments; First throws if no
                // method matches.
                var methodInfo = GetType().GetMethods()
                                          .Where(x => x.Name == nameof(RegisterHandlerAsync) && x.GetParameters().First().Name == parameterName)
                                          .First()
                                          .MakeGenericMethod(genericArguments);

                var handler = CreateHandler(type);

                // Invoke returns the Task<bool> as an object, so it is cast before awaiting.
                // Because each registration is awaited in turn, types are registered one after
                // another rather than in parallel.
                result &= await ((Task<bool>)methodInfo.Invoke(this, new[] { handler }))
                                            .ConfigureAwait(continueOnCapturedContext: false);
            }

            return result;
        }

        /// <summary>
        /// Registers the handler async.
        /// </summary>
        /// <returns>The handler async.</returns>
        /// <param name="handler">Handler.</param>
        public async Task<bool> RegisterHandlerAsync(IRequestHandler handler)
        {
            var type = handler.GetType();

            var genericType = GetGenericType(type);

            // Returns false here without tracing anything, unlike the failures inside the generic
            // overloads.
            if (genericType == null) return false;

            var genericArguments = genericType.GetGenericArguments();

            var parameterName = genericArguments.Length == 1
                                ? "messageHandler"
                                : "requestHandler";

            var methodInfo = GetType().GetMethods()
                                      .Where(x => x.Name == nameof(RegisterHandlerAsync) && x.GetParameters().First().Name == parameterName)
                                      .First()
                                      .MakeGenericMethod(genericArguments);

            // Uses the same overload selection as the assembly scan, applied to the instance's
            // runtime type.
            return await ((Task<bool>)methodInfo.Invoke(this, new object[] { handler }))
                                        .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Registers the specified request handler.
        /// </summary>
        /// <returns>The handler async.</returns>
        /// <param name="requestHandler">Request handler.</param>
        /// <typeparam name="TMessage">Request message type.</typeparam>
        /// <typeparam name="TResult">Request result type.</typeparam>
        public async Task<bool> RegisterHandlerAsync<TMessage, TResult>(IRequestHandler<TMessage, TResult> requestHandler)
            where TMessage : class
            where TResult : class
        {
            // Registration after Dispose throws instead of adding subscriptions that nothing would
            // ever release.
            if (disposed) throw new ObjectDisposedException(GetType().FullName);

            tracer.Verbose(Resources.MessageHandlerManager_RegisteringRequestHandler, requestHandler.GetType().FullName);

            // For each incoming request, ReplyAsync receives a factory that runs the handler on
            // the request content. Any exception is traced here and does not propagate into the
            // stream subscription.
            async Task requestHandlerAsync(IRequest<TMessage> request)
            {
                try
                {
                    await Client.ReplyAsync(request,
                                            () => requestHandler.HandleAsync(request.Content))
                                .ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    tracer.Error(ex, Resources.MessageHandlerManager_RequestHandlerError, typeof(TMessage));
                }
            }

            try
            {
                // Any failure while obtaining the receiver or subscribing is caught below and
                // turns into a false result.
                var requestReceiver = await Client.Receiver
                                                  .GetRequestReceiverAsync<TMessage>()
                                                  .ConfigureAwait(continueOnCapturedContext: false);

                // The second callback traces errors raised by the stream itself, separate from
                // errors thrown by the handler.
                var disposable = requestReceiver.Stream
                                                .SubscribeAsync(requestHandlerAsync, ex =>
                                                {
                                                    tracer.Error(ex, Resources.MessageHandlerManager_RequestHandlerError, typeof(TMessage));
                                                });

                // The subscription and handler are recorded only after the subscription succeeded,
                // so Dispose releases exactly what exists.
                handlerSubscriptions.Add(disposable);
                requestHandlers.Add(requestHandler);

                return true;
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.MessageHandlerManager_Register_Error, typeof(TMessage));
                return false;
            }
        }

        /// <summary>
        /// Registers a message handler.
        /// </summary>
        /// <returns>The handler async.</returns>
        /// <param name="messageHandler">Message handler.</param>
        /// <typeparam name="TMessage">Message type.</typeparam>
        public async Task<bool> RegisterHandlerAsync<TMessage>(IRequestHandler<TMessage> messageHandler)
            where TMessage : class
        {
            if (disposed) throw new ObjectDisposedException(GetType().FullName);

            tracer.Verbose(Resources.MessageHandlerManager_RegisteringMessageHandler, messageHandler.GetType().FullName);

            // Handles plain messages of this type; no reply is sent.
            async Task handlerAsync(TMessage message)
            {
                try
                {
                    await messageHandler.HandleAsync(message)
                                        .ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    tracer.Error(ex, Resources.MessageHandlerManager_MessageHandlerError, typeof(TMessage));
                }
            }

            // Lets the same one-argument handler also answer requests carrying this message type,
            // with ReplyAsync wrapping the call to HandleAsync.
            async Task requestHandlerAsync(IRequest<TMessage> request)
            {
                try
                {
                    await Client.ReplyAsync(request,
                                            () => messageHandler.HandleAsync(request.Content))
                                .ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    tracer.Error(ex, Resources.MessageHandlerManager_RequestHandlerError, typeof(TMessage));
                }
            }

            // Declared outside the try so the catch block can release it if a later step throws.
            IDisposable messageHandlerSubscription = null;

            try
            {
                var messageReceiver = await Client.Receiver
                                                  .GetMessageReceiverAsync<TMessage>()
                                                  .ConfigureAwait(continueOnCapturedContext: false);

                messageHandlerSubscription = messageReceiver.Stream
                                                                .SubscribeAsync(handlerAsync, ex =>
                                                                {
                                                                    tracer.Error(ex, Resources.MessageHandlerManager_MessageHandlerError, typeof(TMessage));
                                                                });

                var requestReceiver = await Client.Receiver
                                                  .GetRequestReceiverAsync<TMessage>()
                                                  .ConfigureAwait(continueOnCapturedContext: false);

                var requestHandlerSubscription = requestReceiver.Stream
                                                                .SubscribeAsync(requestHandlerAsync, ex =>
                                                                {
                                                                    tracer.Error(ex, Resources.MessageHandlerManager_RequestHandlerError, typeof(TMessage));
                                                                });

                // Both subscriptions are recorded together, and only after both exist.
                handlerSubscriptions.Add(messageHandlerSubscription);
                handlerSubscriptions.Add(requestHandlerSubscription);
                requestHandlers.Add(messageHandler);

                return true;
            }
            catch (Exception ex)
            {
                // Undoes the message subscription when getting or subscribing to the request
                // stream fails, so no half-registered handler stays live. The value is still null
                // if the failure came earlier.
                messageHandlerSubscription?.Dispose();
                tracer.Error(ex, Resources.MessageHandlerManager_Register_Error, typeof(TMessage));
                return false;
            }
        }

        /// <summary>
        /// Prefers a public constructor that takes an IMessagingClient and passes it this manager's
        /// Client. Otherwise it falls back to the parameterless constructor.
        /// </summary>
        object CreateHandler(Type type)
        {
            var constructor = type.GetConstructor(new Type[] { typeof(IMessagingClient) });

            if (constructor != null)
                return Activator.CreateInstance(type, Client);

            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Walks up the base-class chain until it finds a closed generic type. For class H :
        /// Base&lt;Foo&gt;, H is not generic, so its base Base&lt;Foo&gt; is returned. Open generic
        /// definitions are passed over, implemented interfaces are not examined, and reaching a
        /// type with no base type returns null.
        /// </summary>
        Type GetGenericType(Type type)
        {
            if (type.IsGenericType && !type.IsGenericTypeDefinition) return type;

            if (type.BaseType == null)
                return null;

            return GetGenericType(type.BaseType);
        }

        #region IDisposable implementation
        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Skips finalization for this instance, since disposal has already been done.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing once disposal has completed.
            if (disposed) return;

            if (disposing)
            {
                // Iterates over a copy of the list, so the loop does not enumerate the live
                // collection while its subscriptions are being disposed.
                foreach (var handlerSubscription in handlerSubscriptions.ToList())
                    handlerSubscription.Dispose();

                handlerSubscriptions.Clear();

                requestHandlers.Clear();

                // Set only in the disposing branch, so a call with disposing false leaves the
                // manager usable.
                disposed = true;
            }
        }
        #endregion
    }
}
