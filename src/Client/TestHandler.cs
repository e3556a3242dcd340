/*
 * Replies to a test message after its requested delay with a zero-filled payload of the requested
 * size.
 */
using System;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
	public class TestHandler : RequestHandler<TestMessage, TestResult>
	{
		protected override async Task<TestResult> ExecuteAsync(TestMessage message)
		{
			await Task.Delay(message.DelayResponse);
			return new TestResult
			{
				Data = new byte[message.ResponsePayloadSize],
			};
		}
	}
}
