namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// Generates the MQTT topics of the messages.
	/// </summary>
	public interface ITopicGenerator
	{
		/// <summary>
		/// Defines the value that replaces a token when topics are generated.
		/// </summary>
		void AddReplacement(string token, string value);

		string GetTopic<T>(string topic, T message);

		string GetSubscribeTopic<T>();

		string GetPublishTopic<T>();

		string GetErrorTopic(string topic, string clientId);

		string GetResponseTopic(string topic, string clientId);
	}
}
