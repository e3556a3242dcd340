using System;
using System.Threading.Tasks;
using System.Net.Mqtt;

namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// Client is only meaningful after ConnectAsync. cleanSession defaults to true, which under
	/// MQTT means the broker discards any earlier session state for this client id.
	/// </summary>
	public interface IMessagingConnection : IDisposable
	{
		/// <summary>
		/// Event raised when the client is disconnected unexpectedly
		/// </summary>
		event EventHandler<ClientDisconnectedEventArgs> Disconnected;

		/// <summary>
		/// Gets whether client is connected
		/// </summary>
		bool IsConnected { get; }
		/// <summary>
		/// Creates a messaging client using specified settings.
		/// </summary>
		/// <returns>The client.</returns>
		IMessagingClient Client { get; }
		/// <summary>
		/// Connects using the settings provided
		/// </summary>
		/// <returns>An new instance of IMessagingClient.</returns>
		Task<IMessagingClient> ConnectAsync (bool cleanSession = true);
		/// <summary>
		/// Disconnect the client
		/// </summary>
		Task DisconnectAsync ();
	}
}
