/*
 * Exposes SSH connectivity, commands, an SCP client and key information; Initialize receives the
 * connection, the commands and the information provider.
 */
using System.Security;

namespace Xamarin.Messaging.Ssh
{
	public interface ISshService
	{
		bool IsConnected { get; }
		ISshCommands Commands { get; }
		IMessagingScpClient Scp { get; }
		ISshInformationProvider InformationProvider { get; }
		void Initialize (SshMessagingConnection connection, ISshCommands commands, ISshInformationProvider informationProvider);
	}
}
