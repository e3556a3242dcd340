namespace Xamarin.Messaging.Ssh
{
	using System.Runtime.ExceptionServices;

	/// <summary>
	/// Outcome of a connection attempt. Calling Throw on ErrorInfo rethrows the captured exception
	/// with its stack trace kept.
	/// </summary>
	public class ConnectionResult
	{
		/// <summary>
		/// Result of a connection.
		/// </summary>
		public ConnectionResult() { }

		/// <summary>
		/// Result of a connection.
		/// </summary>
		/// <param name="connected"> Successful connection.</param>
		/// <param name="message"> Message from result.</param>
		/// <param name="errorInfo"> System exception. Throw to get important information like stack trace.</param>
		public ConnectionResult(bool connected, string? message = null, ExceptionDispatchInfo? errorInfo = null)
		{
			IsConnected = connected;
			Message = message;
			ErrorInfo = errorInfo;
		}

		public bool IsConnected { get; set; }

		public string? Message { get; set; }

		public ExceptionDispatchInfo? ErrorInfo { get; set; }
	}
}
