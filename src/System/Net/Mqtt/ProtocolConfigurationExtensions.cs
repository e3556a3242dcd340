namespace System.Net.Mqtt
{
	/// <summary>
	/// Protocol configuration extensions.
	/// </summary>
	public static class ProtocolConfigurationExtensions
	{
		/// <summary>
		/// As the xma default.
		/// </summary>
		/// <returns>The default.</returns>
		/// <param name="configuration">Configuration.</param>
		/// <param name="useKeepAlive">If set to <c>true</c> use keep alive.</param>
		public static MqttConfiguration AsMessagingDefault(this MqttConfiguration configuration, bool useKeepAlive = false)
		{
			// Mutates and returns the same instance so calls can be chained.
			configuration.AllowWildcardsInTopicFilters = true;
			// 128 * 1024 = 131072 bytes.
			configuration.BufferSize = 128 * 1024;
			configuration.ConnectionTimeoutSecs = 60;
			configuration.WaitTimeoutSecs = 60;
			configuration.MaximumQualityOfService = MqttQualityOfService.AtLeastOnce;
			// 0 turns the MQTT keep-alive off. Otherwise the value is 30 seconds.
			configuration.KeepAliveSecs = useKeepAlive ? (ushort)30 : (ushort)0;

			return configuration;
		}
	}
}
