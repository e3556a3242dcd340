/*
 * Converts objects to byte arrays and byte arrays back into typed instances.
 */
namespace Xamarin.Messaging.Client.Serialization
{
	public interface IMessagingSerializer
	{
		T Deserialize<T> (byte[] buffer);

		byte[] Serialize (object instance);
	}
}
