/*
 * Maps System.Version to and from its string form in JSON, so 1.2.3 is written as "1.2.3". On
 * reading, a non-string token, an empty string or text that doesn't parse all yield null instead
 * of an error.
 */
using System;
using Newtonsoft.Json;

namespace Xamarin.Messaging.Client.Serialization
{
	public class VersionJsonConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType) => objectType == typeof(Version);

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			Version version = null;
			if (reader.Value is string versionValue) {
				if (!string.IsNullOrEmpty(versionValue)) {
					Version.TryParse(versionValue, out version);
				}
			}

			return version;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			if (value != null) {
				writer.WriteValue(value.ToString());
			}
		}
	}
}
