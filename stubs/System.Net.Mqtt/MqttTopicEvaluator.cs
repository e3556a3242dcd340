// Stand-in for the System.Net.Mqtt library, which no registry serves: MQTT 3.1.1 topic filter matching
// ('+' one level, '#' this level and all below; topics starting with '$' are not matched by a wildcard).
namespace System.Net.Mqtt.Sdk
{
	public interface IMqttTopicEvaluator
	{
		bool Matches (string topicName, string topicFilter);
	}

	public class MqttTopicEvaluator : IMqttTopicEvaluator
	{
		readonly MqttConfiguration configuration;

		public MqttTopicEvaluator (MqttConfiguration configuration) => this.configuration = configuration;

		/// <summary>
		/// Names and filters are not checked here; the library throws on an invalid one.
		/// </summary>
		public bool Matches (string topicName, string topicFilter)
		{
			if (!configuration.AllowWildcardsInTopicFilters)
				return topicName == topicFilter;
			if (topicName.StartsWith ("$", StringComparison.Ordinal) && (topicFilter.StartsWith ("+", StringComparison.Ordinal) || topicFilter.StartsWith ("#", StringComparison.Ordinal)))
				return false;

			var names = topicName.Split ('/');
			var filters = topicFilter.Split ('/');

			for (var i = 0; i < filters.Length; i++) {
				if (filters[i] == "#")
					return true;
				if (i >= names.Length || (filters[i] != "+" && filters[i] != names[i]))
					return false;
			}

			return names.Length == filters.Length;
		}
	}
}
