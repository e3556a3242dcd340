/*
 * Serves as the fallback serializer, turning objects into BSON bytes and back with one Json.NET
 * serializer that is configured in the constructor and shared by both directions; Version values
 * go through VersionJsonConverter so they travel as strings.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System.Runtime.Serialization.Formatters;

namespace Xamarin.Messaging.Client.Serialization
{
	public class BsonSerializer : IMessagingSerializer
	{
		private JsonSerializer serializer;

		public BsonSerializer()
		{
			serializer = new JsonSerializer {
				TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple,
			};
			serializer.Converters.Add(new VersionJsonConverter());
		}

		public T Deserialize<T>(byte[] buffer)
		{
			using (var stream = new MemoryStream(buffer)) {
				using (BsonReader reader = new BsonReader(stream)) {
					return serializer.Deserialize<T>(reader);
				}
			}
		}

		public byte[] Serialize(object instance)
		{
			using (var stream = new MemoryStream()) {
				using (var writer = new BsonWriter(stream)) {
					serializer.Serialize(writer, instance);
					return stream.ToArray();
				}
			}
		}
	}
}
