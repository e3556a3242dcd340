/*
 * Answers a ping by logging the sender's client id and returning an acknowledgement that echoes
 * that same id.
 */
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;

namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// Handles Ping Requests.
	/// </summary>
	public class PingHandler : RequestHandler<PingMessage, AckMessage>
	{
		static readonly ITracer tracer = Tracer.Get<PingHandler>();

		/// <inheritdoc />
		protected override async Task<AckMessage> ExecuteAsync(PingMessage message)
		{
			tracer.Info(Resources.PingHandler_Received, message.ClientId);
			// Nothing is awaited here, so the returned task is already complete when ExecuteAsync
			// returns.
			return new AckMessage { ClientId = message.ClientId };
		}
	}
}
