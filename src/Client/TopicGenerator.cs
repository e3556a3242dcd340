/*
 * Builds topic strings from templates by replacing {Name} tokens with values added through
 * AddReplacement or read from a message's public properties, and fills {version} from the assembly
 * of T when nothing else supplies it. Values are encoded so that certain characters never appear
 * verbatim. Response and error topics are prefixed with the client id, and IsResponseTopic and
 * IsErrorTopic check for those same prefixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Xamarin.Messaging.Client
{
	public class TopicGenerator : ITopicGenerator
	{
		private static readonly string versionReplacement = "{version}";
		private readonly IDictionary<string, string> replacements;

		public TopicGenerator(IDictionary<string, string> replacements = null) =>
				this.replacements = replacements ?? new Dictionary<string, string>();

		public void AddReplacement(string token, string value)
		{
			var encodedValue = GetEncodedValue(value);
			replacements[token] = encodedValue;
		}

		public bool IsResponseTopic(string topic, string clientId) => topic.StartsWith($"{clientId}/response/");

		public bool IsErrorTopic(string topic, string clientId) => topic.StartsWith($"{clientId}/error/");

		public string GetTopic<T>(string topic, T message)
		{
			// Avoid race conditions with original dictionary.
			var topicReplacements = new Dictionary<string, string>(replacements);
			// Properties are read from the runtime type; a property whose value is null leaves any
			// shared replacement for that token in place.
			var properties = message.GetType().GetProperties();
			foreach (var info in properties) {
				var token = $"{{{info.Name}}}";
				if (topic.Contains(token)) {
					var value = info.GetValue(message);
					if (value != null) {
						var encodedValue = GetEncodedValue(value.ToString());
						topicReplacements[token] = encodedValue;
					}
				}
			}

			return Replace<T>(topic, topicReplacements);
		}

		public string GetTopic<T>(string topic) => Replace<T>(topic, replacements);

		public string GetSubscribeTopic<T>() => Replace<T>(typeof(T).GetSubscribeTopic(), replacements);

		public string GetPublishTopic<T>() => Replace<T>(typeof(T).GetPublishTopic(), replacements);

		public string GetErrorTopic(string topic, string clientId) =>
			string.Format("{0}/error/{1}", clientId, topic);

		public string GetResponseTopic(string topic, string clientId) =>
			string.Format("{0}/response/{1}", clientId, topic);

		string Replace<T>(string topic, IDictionary<string, string> topicReplacements)
		{
			foreach (var replacement in topicReplacements)
			{
				topic = topic.Replace(replacement.Key, replacement.Value);
			}

			// Automatically replace version parameter.
			if (topic.Contains(versionReplacement)) {
				// An explicit {version} replacement would already have been applied in the loop
				// above, so the assembly version only serves as a fallback.
				if (!topicReplacements.Any(r => r.Key == versionReplacement)) {
					var assembly = typeof(T).Assembly;
					var version = assembly.GetName().Version.ToString();
					topic = topic.Replace(versionReplacement, version);
				}
			}

			return topic;
		}
  
		private string GetEncodedValue(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return value;

			var bytes = Encoding.UTF32.GetBytes(value);
			var invalidCharacters = new int[] { '#', '%', '+', '/' };
			StringBuilder builder = new StringBuilder();
			// UTF-32 gives each code point four bytes, so stepping by four visits one code point
			// at a time, surrogate pairs included.
			for (var i = 0; i < bytes.Length; i += 4)
			{
				uint codepoint = BitConverter.ToUInt32(bytes, i);
				if (codepoint <= 0x7F && !invalidCharacters.Any(c => c == codepoint))
				{
					builder.Append(Convert.ToChar(codepoint));
					continue;
				}

				// Non-ASCII code points and the excluded characters become hex with at least four
				// digits: "a/b" becomes "a002fb" and "é" becomes "00e9".
				builder.AppendFormat("{0:x4}", codepoint);
			}

			return builder.ToString();

		}
	}
}
