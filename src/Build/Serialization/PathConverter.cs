/*
 * Json.NET converter for string values: paths read from JSON are converted to the current
 * platform's form, while strings are written back unchanged.
 */
using System;
using Newtonsoft.Json;

namespace Xamarin.Messaging.Build.Serialization
{
	public class PathConverter : JsonConverter
	{
		public override bool CanConvert (Type objectType) => typeof (string).IsAssignableFrom (objectType);

		public override object ReadJson (JsonReader reader, Type objectType, object existingValue,
		                                 JsonSerializer serializer)
		{
			// Cast with as, so a non-string token gives a null path.
			var path = reader.Value as string;

			return PlatformPath.GetPathForCurrentPlatform (path);
		}

		public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
		{
			// A null value writes nothing at all.
			if (value != null)
				writer.WriteValue ((string) value);
		}
	}
}
