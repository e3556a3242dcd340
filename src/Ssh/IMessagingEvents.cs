/*
 * Exposes events raised when the status of an agent or a client changes.
 */
using System;

namespace Xamarin.Messaging.Ssh
{
    public interface IMessagingEvents
	{
		event EventHandler<AgentStatusData> AgentStatusChanged;
		event EventHandler<ClientStatusData> ClientStatusChanged;
	}
}
