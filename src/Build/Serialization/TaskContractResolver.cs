using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Build.Framework;
using Microsoft.Build.Tasks;
using Microsoft.Build.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Xamarin.Messaging.Build.Serialization
{
	/// <summary>
	/// Limits the JSON of an MSBuild Task to its own writable properties. A property with [Output]
	/// counts as an output, any other as an input, and each side is kept only when asked for.
	/// </summary>
	public class TaskContractResolver : DefaultContractResolver
	{
		private readonly IList<PropertyInfo> excludeProperties = new List<PropertyInfo> ();

		public bool IncludeInputProperties { get; set; }

		public bool IncludeOutputProperties { get; set; }

		protected override JsonObjectContract CreateObjectContract (Type objectType)
		{
			// Types that are not a Task keep the default contract, e.g. task items inside it.
			JsonObjectContract contract = base.CreateObjectContract (objectType);

			if (typeof (Task).IsAssignableFrom (objectType)) {
				// ToArray copies the list so properties can be removed while looping over it.
				foreach (JsonProperty property in contract.Properties.ToArray ()) {
					PropertyInfo propertyInfo = objectType.GetProperty (property.PropertyName);
					// Read-only properties are dropped, as deserializing could not set them.
					bool removeProperty = !propertyInfo.CanWrite;

					var isOutput = propertyInfo.GetCustomAttributes (typeof(OutputAttribute), true).Any ();

					// if the property is excluded
					if (excludeProperties.Any (o => o.DeclaringType == property.DeclaringType && o.Name == property.PropertyName))
						removeProperty = true;

					// the property is on a builtin type
					if (IsBuiltinTaskType (propertyInfo.DeclaringType))
						removeProperty = true;

					// if the property is an input, skip it if we can't serialize input properties
					if (isOutput == false && IncludeInputProperties == false)
						removeProperty = true;

					// if the property is an output, skip it if we can't serialize output properties
					if (isOutput && IncludeOutputProperties == false)
						removeProperty = true;

					if (removeProperty)
						contract.Properties.Remove (property);
				}
			}

			return contract;
		}

		/// <summary>
		/// Properties declared on Task, ToolTask or TaskExtension themselves are never sent; only
		/// those of the derived task are.
		/// </summary>
		private bool IsBuiltinTaskType (Type type)
		{
			return type == typeof (Task) || type == typeof (ToolTask) || type == typeof (TaskExtension);
		}

		private void ExcludeProperty (Type type, string propertyName)
		{
			PropertyInfo propertyInfo = type.GetProperty (propertyName);

			if (propertyInfo != null)
				excludeProperties.Add (propertyInfo);
		}
	}
}
