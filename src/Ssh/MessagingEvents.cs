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

		public IEnumerable<IRequestHandler> GetRequestHandlers (MessagingPlatform platform) => handlers;

		private void CreateHandlers ()
		{
			var h1 = new DefaultHandler<AgentStatusMessage> (message => {
				var info = new AgentInfo (message.Agent, message.Version);
				var data = new AgentStatusData (info, message.Status, message.Error);
				AgentStatusChanged?.Invoke (this, data);
			});

			var h2 = new DefaultHandler<ClientStatusMessage> (message => {
				var data = new ClientStatusData (message.ClientId, message.Status);
				ClientStatusChanged?.Invoke (this, data);
			});

			var h3 = new PingHandler ();

			handlers.Add (h1);
			handlers.Add (h2);
			handlers.Add (h3);
		}
	}
}
