/*
 * Json.NET converter that carries ITaskItem values through JSON by way of SerializableTaskItem.
 * Writing wraps the item, and reading deserializes that wrapper and rebuilds a platform-adjusted
 * TaskItem.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Newtonsoft.Json;

namespace Xamarin.Messaging.Build.Serialization
{
	public class TaskItemConverter : JsonConverter
	{
		public override bool CanConvert (Type objectType) => typeof (ITaskItem).IsAssignableFrom (objectType);

		public override object ReadJson (JsonReader reader, Type objectType, object existingValue,
		                                 JsonSerializer serializer)
		{
			var item = serializer.Deserialize<SerializableTaskItem> (reader);

			// A JSON null gives a null wrapper, so no item is built.
			if (item == null)
				return null;

			return item.ToTaskItem ();
		}

		public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
		{
			// A null item writes nothing at all.
			if (value != null) {
				var item = (ITaskItem) value;
				serializer.Serialize (writer, new SerializableTaskItem (item));
			}
		}
	}
}
