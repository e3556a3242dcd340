using System;

using Renci.SshNet;

namespace Xamarin.Messaging.Ssh
{
	// This is just a SSH client that has a unique Id property for debugging purposes.
	internal class IdentifiableScpClient : ScpClient
	{
		public IdentifiableScpClient (ConnectionInfo connectionInfo) : base (connectionInfo)
		{
			// The first six characters of a GUID are short enough for logs but are not guaranteed
			// unique.
			Id = Guid.NewGuid ().ToString ().Substring (0, 6);
		}

		public string Id { get; }
	}
}
