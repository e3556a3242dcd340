/*
 * Turns incoming agent-status and client-status messages into .NET events by building a fixed list
 * of request handlers in the constructor. The NonShared policy gives each import its own instance,
 * handler list and event subscribers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Xamarin.Messaging.Client;

namespace Xamarin.Messaging.Ssh
{
	[Export (typeof (IMessagingEvents))]
	[PartCreationPolicy (CreationPolicy.NonShared)]
	public class MessagingEvents : IMessagingEvents, IRequestHandlerProvider
	{
		private readonly List<IRequestHandler> handlers = new List<IRequestHandler> ();
		public MessagingEvents () => CreateHandlers ();

		public event EventHandler<AgentStatusData> AgentStatusChanged;
		public event EventHandler<ClientStatusData> ClientStatusChanged;

		/// <summary>
		/// The platform argument is ignored, so every platform gets the same list.
		/// </summary>
		public IEnumerable<IRequestHandler> GetRequestHandlers (MessagingPlatform platform) => handlers;

		private void CreateHandlers ()
		{
			// If nothing has subscribed, the null-conditional call skips raising the event and the
			// message is dropped.
			var agentStatusHandler = new DefaultHandler<AgentStatusMessage> (message => {
				var info = new AgentInfo (message.Agent, message.Version);
				var data = new AgentStatusData (info, message.Status, message.Error);
				AgentStatusChanged?.Invoke (this, data);
			});

			var clientStatusHandler = new DefaultHandler<ClientStatusMessage> (message => {
				var data = new ClientStatusData (message.ClientId, message.Status);
				ClientStatusChanged?.Invoke (this, data);
			});

			// The ping handler raises no event here.
			var pingHandler = new PingHandler ();

			handlers.Add (agentStatusHandler);
			handlers.Add (clientStatusHandler);
			handlers.Add (pingHandler);
		}
	}
}
