/*
 * Turns tasks into JSON and back: inputs carry only input properties and outputs only output
 * properties, while Deserialize accepts both sets, so it can read either kind of message. All
 * three methods share the same contract resolver setup and the converters for task items and
 * paths.
 */
using System;
using Newtonsoft.Json;

namespace Xamarin.Messaging.Build.Serialization
{
	/// <summary>
	/// Serializes the input and output properties of a task as JSON, with its items and paths.
	/// </summary>
	public class TaskSerializer : ITaskSerializer
	{
		public string SerializeInputs (object value) =>
			JsonConvert.SerializeObject (value, GetSettings (new TaskContractResolver { IncludeInputProperties = true }));

		public string SerializeOutputs (object value) =>
			JsonConvert.SerializeObject (value, GetSettings (new TaskContractResolver { IncludeOutputProperties = true }));

		public object Deserialize (string content, Type taskType) =>
			JsonConvert.DeserializeObject (content, taskType, GetSettings (new TaskContractResolver { IncludeInputProperties = true, IncludeOutputProperties = true }));

		static JsonSerializerSettings GetSettings (TaskContractResolver resolver) => new JsonSerializerSettings {
			ContractResolver = resolver,
			Converters = { new TaskItemConverter (), new PathConverter () },
		};
	}
}
