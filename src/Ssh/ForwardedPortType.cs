/*
 * Selects whether a forwarded SSH port is local or remote; Local is the default value 0.
 */
namespace Xamarin.Messaging.Ssh
{
	public enum ForwardedPortType
	{
		Local,
		Remote
	}
}
