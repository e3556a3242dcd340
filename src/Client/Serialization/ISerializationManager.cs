using System;

namespace Xamarin.Messaging.Client.Serialization
{
	/// <summary>
	/// Serializers are looked up by Type. The generic and Type overloads are two forms of the same
	/// register and lookup. The implementation decides what GetSerializer does for an unregistered
	/// type and whether Register replaces an existing entry.
	/// </summary>
	public interface ISerializationManager
	{
		/// <summary>
		/// Register the specified IBinarySerializer on the specified Type.
		/// </summary>
		/// <param name="serializer">The binary serializer instance.</param>
		/// <typeparam name="T">Type to register the serializer</typeparam>
		void Register<T> (IMessagingSerializer serializer);

		/// <summary>
		/// Register the specified IBinarySerializer on the specified Type.
		/// </summary>
		/// <param name="type">Type to register the serializer.</param>
		/// <param name="serializer">The binary serializer instance.</param>
		void Register (Type type, IMessagingSerializer serializer);

		/// <summary>
		/// Gets an IBinarySerializer for the specified Type.
		/// </summary>
		/// <typeparam name="T">The Type to get IBinarySerializer for.</typeparam>
		IMessagingSerializer GetSerializer<T> ();

		/// <summary>
		/// Gets an IBinarySerializer for the specified Type.
		/// </summary>
		/// <param name="type">The Type to get IBinarySerializer for.</param>
		IMessagingSerializer GetSerializer (Type type);
	}
}
