/*
 * Unit tests for topic and payload handling. TopicGenerator must fill placeholders from
 * replacements and message properties, and must build response and error topics.
 * ApplicationMessageBuilder must frame a header and typed content that GetHeader, GetContent and
 * GetError read back. SerializationManager.Default must round-trip text and refuse a payload that
 * holds no exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;
using Xunit;

namespace Xamarin.Messaging.Tests
{
	public class TopicAndPayloadTests
	{
		[Fact]
		public void TopicGenerator_FillsReplacementsAndMessageProperties ()
		{
			var generator = new TopicGenerator ();
			generator.AddReplacement ("{client}", "Build13026");

			// The subscribe topic fills {client} from the replacement added above.
			Assert.Equal ("xma/ping/Build13026", generator.GetSubscribeTopic<PingMessage> ());
			// The publish topic takes ClientId from the message itself, not from the replacements.
			Assert.Equal ("xma/ping/Main1", generator.GetTopic (typeof (PingMessage).GetPublishTopic (), new PingMessage { ClientId = "Main1" }));
			// MQTT's own characters are encoded, so a value can't add levels or wildcards.
			Assert.Equal ("xma/ping/a002fb002b", generator.GetTopic ("xma/ping/{ClientId}", new PingMessage { ClientId = "a/b+" }));
			// Response and error topics put the client id first, then the kind, then the original
			// topic.
			Assert.Equal ("Main1/response/xma/agents", generator.GetResponseTopic ("xma/agents", "Main1"));
			Assert.Equal ("Main1/error/xma/agents", generator.GetErrorTopic ("xma/agents", "Main1"));
			Assert.Throws<InvalidOperationException> (() => generator.GetPublishTopic<AgentVersionResult> ());
		}

		[Fact]
		public void Payload_CarriesTheHeaderAndTheContentOfItsType ()
		{
			var serializer = SerializationManager.Default;
			var correlationId = Guid.NewGuid ();
			var builder = new ApplicationMessageBuilder (serializer);
			builder.BuildTopic ("xma/ping/Main1");
			builder.BuildSenderId ("Main2");
			builder.BuildCorrelationId (correlationId);
			builder.BuildContent (new PingMessage { ClientId = "Main1" });

			var message = builder.GetMessage ();

			var header = message.GetHeader (serializer);
			// The payload must be a 4-byte header length H, the header, a 4-byte content length C
			// at offset 4 + H, then the content, so the total is H + 8 + C; for example H = 40 and
			// C = 12 give 60 bytes.
			Assert.Equal (BitConverter.ToInt32 (message.Payload, 0) + 8 + BitConverter.ToInt32 (message.Payload, 4 + BitConverter.ToInt32 (message.Payload, 0)), message.Payload.Length);
			Assert.Equal (("Main2", correlationId, typeof (PingMessage).FullName), (header.SenderId, header.CorrelationId, header.PayloadTypeName));
			Assert.Equal ("Main1", message.GetContent<PingMessage> (serializer).ClientId);
			// Asking for content of a different type gives null rather than throwing.
			Assert.Null (message.GetContent<AckMessage> (serializer));
		}

		[Fact]
		public void Payload_CarriesErrorsAndText ()
		{
			var serializer = SerializationManager.Default;
			var builder = new ApplicationMessageBuilder (serializer);
			builder.BuildTopic ("Main1/error/xma/agents");
			builder.BuildSenderId ("Broker");
			builder.BuildContent (new MessagingException ("remote failure"));

			var error = builder.GetMessage ().GetError (serializer);

			Assert.Equal ("remote failure", Assert.IsType<MessagingException> (error).Message);
			Assert.Equal ("text", serializer.Deserialize<string> (serializer.Serialize ("text")));
			// A null topic makes GetMessage throw MessagingException.
			builder.BuildTopic (null);
			Assert.Throws<MessagingException> (() => builder.GetMessage ());
			// A payload that holds no exception is refused before any of it is made.
			var payload = new MemoryStream ();
#pragma warning disable SYSLIB0011
			// BinaryFormatter is obsolete, so SYSLIB0011 is silenced only around this line, which
			// builds a valid payload whose object is a Version.
			new BinaryFormatter ().Serialize (payload, new Version (1, 2));
#pragma warning restore SYSLIB0011
			Assert.Throws<SerializationException> (() => serializer.Deserialize<Exception> (payload.ToArray ()));
		}
	}
}
