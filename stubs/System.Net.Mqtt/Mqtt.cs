// Stand-in for the System.Net.Mqtt library, which no registry serves: the types that src/ uses.
// The client itself is in MqttClient.cs; topic matching is in MqttTopicEvaluator.cs.
namespace System.Net.Mqtt
{
	public enum MqttQualityOfService : byte
	{
		AtMostOnce = 0,
		AtLeastOnce = 1,
		ExactlyOnce = 2,
	}

	public enum DisconnectedReason
	{
		RemoteDisconnected,
		SelfDisconnected,
		Error,
	}

	public class MqttConfiguration
	{
		public int Port { get; set; } = 1883;

		public int BufferSize { get; set; } = 8192;

		public MqttQualityOfService MaximumQualityOfService { get; set; } = MqttQualityOfService.AtLeastOnce;

		public ushort KeepAliveSecs { get; set; }

		public int WaitTimeoutSecs { get; set; } = 5;

		public int ConnectionTimeoutSecs { get; set; } = 5;

		public bool AllowWildcardsInTopicFilters { get; set; } = true;
	}

	public class MqttApplicationMessage
	{
		public MqttApplicationMessage (string topic, byte[] payload)
		{
			Topic = topic;
			Payload = payload;
		}

		public string Topic { get; }

		public byte[] Payload { get; }
	}

	public class MqttClientCredentials
	{
		public MqttClientCredentials (string clientId) => ClientId = clientId;

		public string ClientId { get; }
	}

	public class MqttLastWill
	{
		public MqttLastWill (string topic, MqttQualityOfService qualityOfService, bool retain, byte[] message)
		{
			Topic = topic;
			QualityOfService = qualityOfService;
			Retain = retain;
			Message = message;
		}

		public string Topic { get; }

		public MqttQualityOfService QualityOfService { get; }

		public bool Retain { get; }

		public byte[] Message { get; }
	}

	public class MqttEndpointDisconnected
	{
		public MqttEndpointDisconnected (DisconnectedReason reason, string message = null)
		{
			Reason = reason;
			Message = message;
		}

		public DisconnectedReason Reason { get; }

		public string Message { get; }
	}

	public class MqttClientException : Exception
	{
		public MqttClientException (string message, Exception innerException = null)
			: base (message, innerException)
		{
		}
	}

	public interface IMqttClient : IDisposable
	{
		event EventHandler<MqttEndpointDisconnected> Disconnected;

		string Id { get; }

		bool IsConnected { get; }

		IObservable<MqttApplicationMessage> MessageStream { get; }

		Threading.Tasks.Task ConnectAsync (MqttClientCredentials credentials, MqttLastWill will = null, bool cleanSession = false);

		Threading.Tasks.Task SubscribeAsync (string topicFilter, MqttQualityOfService qos);

		Threading.Tasks.Task PublishAsync (MqttApplicationMessage message, MqttQualityOfService qos, bool retain = false);

		Threading.Tasks.Task UnsubscribeAsync (params string[] topics);

		Threading.Tasks.Task DisconnectAsync ();
	}
}

namespace System.Net.Mqtt.Sdk.Bindings
{
	/// <summary>The transport of a client; only TCP is given, so none is needed.</summary>
	public interface IMqttBinding
	{
	}
}
