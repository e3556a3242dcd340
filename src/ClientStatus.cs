namespace Xamarin.Messaging
{
	/// <summary>
	/// Status of a client.
	/// </summary>
	public enum ClientStatus
	{
		/// <summary>
		/// Connected is the enum's default (zero) value.
		/// </summary>
		Connected,
		Disconnected,
	}
}
