/*
 * Mutable holder for connection target details: host name, address, port and user.
 */
namespace Xamarin.Messaging.Ssh
{
	using System.Net;

	public class ConnectionData
	{
		public string? Host { get; set; }

		public IPAddress? Address { get; set; }

		public int Port { get; set; }

		public string? User { get; set; }
	}
}
