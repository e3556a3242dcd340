/*
 * Defines the SSH-backed messaging service. It connects to an address with connection settings
 * and, depending on the overload, a user with a password provider, an SSH information provider or
 * both, all cancellable through a token. Once connected it exposes the messaging client, file
 * manager, port forwarder and SSH access. Agents are started, stopped and polled per AgentInfo,
 * and request handlers are registered one at a time or through a provider.
 */
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Messaging.Client;
using Xamarin.Messaging.Ssh;

namespace Xamarin.Messaging.Ssh
{
	public interface IMessagingService
	{
		event EventHandler<ConnectionData> Connecting;
		event EventHandler Connected;
		event EventHandler<AgentStatusData> AgentStatusChanged;
		event EventHandler<ClientDisconnectedReason> Disconnected;

		MessagingPlatform Platform { get; }
		bool IsConnected { get; }
		IMessagingClient MessagingClient { get; }
		ITopicGenerator TopicGenerator { get; }
		IMessagingFileManager FileManager { get; }
		IPortForwarder Forwarder { get; }
		ISshService Ssh { get; }
		string Address { get; }
		ConnectionSettings Settings { get; }
		string Version { get; }
		string User { get; }
		string Fingerprint { get; }

		void SetPlatform (MessagingPlatform platform);
		Task RegisterHandlerProviderAsync (IRequestHandlerProvider handlerProvider);
		Task RegisterHandlerAsync (IRequestHandler handler);
		Task<ConnectionResult> ConnectAsync (string address, ConnectionSettings settings, CancellationToken cancellationToken);
		Task<ConnectionResult> ConnectAsync (string address, string user, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken);
		/// <summary>
		/// The password arrives as a Func&lt;SecureString&gt;, so the secret is produced only when
		/// the implementation calls the delegate.
		/// </summary>
		Task<ConnectionResult> ConnectAsync (string address, string user, Func<SecureString> passwordProvider, ConnectionSettings settings, CancellationToken cancellationToken);
		Task<ConnectionResult> ConnectAsync (string address, string user, Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken);
		Task<AgentResult> StartAgentAsync (AgentInfo info);
		Task RefreshAgentsStatusAsync ();
		/// <summary>
		/// GetAgentStatus returns synchronously, unlike RefreshAgentsStatusAsync, so it cannot
		/// await any work of its own.
		/// </summary>
		AgentStatus GetAgentStatus (AgentInfo info);
		Task StopAgentAsync (AgentInfo info);
		Task DisconnectAsync ();
	}
}
