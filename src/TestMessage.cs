namespace Xamarin.Messaging
{
	/// <summary>
	/// Test message to be sent between two clients
	/// </summary>
	[Topic("xma/test/{agent}", "xma/test/{ClientName}")]
	public class TestMessage
	{
		/// <summary>
		/// The test mqtt client topic
		/// </summary>
		public const string MqttTopic = "xma/test/mqtt";
		/// <summary>
		/// The default delay response value
		/// </summary>
		public const int DefaultDelayResponse = 500;

		/// <summary>
		/// Leaves Data null. The other constructor always allocates it.
		/// </summary>
		public TestMessage() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="TestMessage"/> class.
		/// </summary>
		/// <param name="delayResponse">Delay response.</param>
		/// <param name="payloadSize">Payload size.</param>
		/// <param name="responsePayloadSize">Response payload size.</param>
		public TestMessage(int delayResponse, int payloadSize = 0, int responsePayloadSize = 0)
		{
			DelayResponse = delayResponse;
			// Allocates payloadSize zero bytes. The default 0 gives an empty array, not null. A
			// negative size throws OverflowException.
			Data = new byte [payloadSize];
			ResponsePayloadSize = responsePayloadSize;
		}

		/// <summary>
		/// Gets or sets the name of the client.
		/// </summary>
		/// <value>The name of the client.</value>
		public string ClientName { get; set; }
		
		/// <summary>
		/// Gets or sets the delay response.
		/// </summary>
		/// <value>The delay response.</value>
		public int DelayResponse { get; set; }
		
		/// <summary>
		/// Gets or sets the data.
		/// </summary>
		/// <value>The data.</value>
		public byte [] Data { get; set; }
		
		/// <summary>
		/// Gets or sets the size of the response payload.
		/// </summary>
		/// <value>The size of the response payload.</value>
		public int ResponsePayloadSize { get; set; }
	}
	
	/// <summary>
	/// Test result.
	/// </summary>
	public class TestResult
	{
		/// <summary>
		/// Gets or sets the data.
		/// </summary>
		/// <value>The data.</value>
		public byte [] Data { get; set; }
	}
}
