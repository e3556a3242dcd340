using static Xamarin.Messaging.MessagingContext;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Describes the broker.
	/// </summary>
	public class BrokerInfo : AgentInfo
	{
		/// <summary>
		/// Initializes the <see cref="Xamarin.Messaging.BrokerInfo"/> class.
		/// </summary>
		static BrokerInfo()
		{
			// Created once, at type initialization, with whatever GetVersion returns at that
			// moment.
			Instance = new BrokerInfo();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.BrokerInfo"/> class.
		/// </summary>
		public BrokerInfo() : base("Broker", GetVersion())
		{
		}

		/// <summary>
		/// Gets the instance.
		/// </summary>
		/// <value>The instance.</value>
		public static AgentInfo Instance { get; }
	}
}
