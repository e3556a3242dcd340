using System;

namespace Xamarin.Messaging.Build.Serialization
{
	/// <summary>
	/// Inputs and outputs are serialized separately. Deserialize takes the target Type explicitly
	/// because it receives only a string, and that string need not carry its own type.
	/// </summary>
	public interface ITaskSerializer
	{
		/// <summary>
		/// Serializes the inputs
		/// </summary>
		/// <returns>The inputs.</returns>
		/// <param name="value">Serialized value</param>
		string SerializeInputs (object value);
		/// <summary>
		/// Serializes the outputs.
		/// </summary>
		/// <returns>The outputs.</returns>
		/// <param name="value">Serialized value</param>
		string SerializeOutputs (object value);
		/// <summary>
		/// Deserialize the specified serialized output.
		/// </summary>
		/// <returns>The deserialized object.</returns>
		/// <param name="content">Serialized content</param>
		/// <param name="taskType">Deserialized object type</param>
		object Deserialize (string content, Type taskType);
	}
}
