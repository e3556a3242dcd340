/*
 * Routes each type to a serializer: a registered type and the types derived from it use the
 * serializer registered for it, and everything else uses the default one. The shared Default
 * instance is built lazily on first use, with BSON as the fallback, strings through
 * StringSerializer and all exceptions through ExceptionSerializer.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Xamarin.Messaging.Client.Serialization
{
	public class SerializationManager : ISerializationManager,
		IMessagingSerializer
	{
		private static readonly Lazy<SerializationManager> defaultInstance =
			new Lazy<SerializationManager>(() => {
				var manager = new SerializationManager(new BsonSerializer());
				manager.Register<string>(new StringSerializer());
				manager.Register<Exception>(new ExceptionSerializer());
				return manager;
			});

		private readonly IMessagingSerializer defaultSerializer;
		private readonly ConcurrentDictionary<Type, IMessagingSerializer>
			extraSerializers;

		public SerializationManager(IMessagingSerializer defaultSerializer)
		{
			this.defaultSerializer = defaultSerializer;
			this.extraSerializers =
				new ConcurrentDictionary<Type, IMessagingSerializer>();
		}

		public static SerializationManager Default => defaultInstance.Value;

		public void Register<T>(IMessagingSerializer serializer) =>
			Register(typeof(T), serializer);

		public void Register(Type type, IMessagingSerializer serializer)
		{
			// A type already covered by a registered base type is ignored, so once Exception is
			// registered, registering ArgumentException does nothing.
			if (extraSerializers.Select(x => x.Key).Any(k => k.IsAssignableFrom(type)))
				return;

			extraSerializers.TryAdd(type, serializer);
		}

		public IMessagingSerializer GetSerializer<T>() =>
			GetSerializer(typeof(T));

		public IMessagingSerializer GetSerializer(Type type)
		{
			// The first registered type that the requested type is assignable to is chosen;
			// ArgumentException, for example, matches the Exception entry.
			var serializer = extraSerializers
				.Where(x => x.Key.IsAssignableFrom(type))
				.Select(x => x.Value)
				.FirstOrDefault();

			if (serializer == null)
				serializer = defaultSerializer;

			return serializer;
		}

		public T Deserialize<T>(byte[] buffer)
		{
			var serializer = GetSerializer<T>();
			return serializer.Deserialize<T>(buffer);
		}

		public byte[] Serialize(object instance)
		{
			// The runtime type decides, so an exception passed as object still goes to
			// ExceptionSerializer.
			var serializer = GetSerializer(instance.GetType());
			return serializer.Serialize(instance);
		}
	}
}
