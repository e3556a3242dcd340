/*
 * Analytics event with a name, a fresh GUID id, an optional fault and a property bag that keeps
 * only the first value written for each key.
 */
namespace Xamarin.Messaging.Analytics
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;

	public class MessagingAnalyticsEvent
	{
		readonly IDictionary<string, object> properties;

		public MessagingAnalyticsEvent (string name)
		{
			Name = name;
			Id = Guid.NewGuid ().ToString ();
			properties = new Dictionary<string, object> ();
		}

		public string Name { get; set; }

		public string Id { get; }

		public IReadOnlyDictionary<string, object> Data {
			// Wraps the live dictionary instead of copying it, so data added later shows through a
			// Data view read earlier.
			get => new ReadOnlyDictionary<string, object> (properties);
		}

		public Exception? Fault { get; set; }

		public void AddData (string property, object data)
		{
			// A duplicate key is ignored silently, and the first value stays.
			if (properties.ContainsKey (property))
				return;

			properties.Add (property, data);
		}
	}
}
