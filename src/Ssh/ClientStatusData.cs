/*
 * Read-only pairing of a client id with its status, set once at construction.
 */
namespace Xamarin.Messaging.Ssh
{
	public class ClientStatusData
	{
		public ClientStatusData(string clientid, ClientStatus status)
		{
			ClientId = clientid;
			Status = status;
		}

		public string ClientId { get; }

		public ClientStatus Status { get; }
	}
}
