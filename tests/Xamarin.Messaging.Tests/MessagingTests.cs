/*
 * Tests of MQTT messaging between two clients of the Mosquitto fixture broker: one connection acts
 * as an agent with handlers registered through MessageHandlerManager, the other sends or posts to
 * it and awaits replies. NewId gives client ids a random suffix so tests sharing the broker don't
 * get each other's messages. The nested VersionHandler replies after a delay or fails on demand,
 * FailingPublisher makes every publish throw, and Relay sits between one client and the broker so
 * its connection can be dropped without an MQTT disconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;
using Xunit;

namespace Xamarin.Messaging.Tests
{
	public class MessagingTests : IClassFixture<Mosquitto>
	{
		readonly Mosquitto broker;

		public MessagingTests (Mosquitto broker) => this.broker = broker;

		Task<MessagingConnection> ConnectAsync (string clientId, int? port = null, int timeoutSecs = 5) => broker.ConnectAsync (clientId, port, timeoutSecs);

		/// <summary>
		/// E.g. NewId("Agent") gives "Agent" followed by the first eight hex digits of a new Guid.
		/// </summary>
		static string NewId (string name) => name + Guid.NewGuid ().ToString ("N").Substring (0, 8);

		// Ahead of VersionHandler in the assembly, two handlers that can't be registered: one without
		// a generic base class, and one whose message has no topic.
		class DirectHandler : IRequestHandler<TestMessage>
		{
			public Type MessageType => typeof (TestMessage);
			public Type ResultType => null;
			public Task HandleAsync (TestMessage contract) => Task.CompletedTask;
		}

		class TopiclessHandler : RequestHandler<Version>
		{
			protected override Task ExecuteAsync (Version message) => Task.CompletedTask;
		}

		class VersionHandler : RequestHandler<GetAgentVersionMessage, AgentVersionResult>
		{
			/// <summary>
			/// The id "fail" throws; any other waits 20 ms per character and answers "v-" plus the
			/// id, so "client-number-one" (17 characters) replies after 340 ms and "c2" after 40
			/// ms.
			/// </summary>
			protected override async Task<AgentVersionResult> ExecuteAsync (GetAgentVersionMessage message)
			{
				if (message.ClientId == "fail")
					throw new InvalidOperationException ("the handler failed");
				await Task.Delay (message.ClientId.Length * 20);
				return new AgentVersionResult { ClientId = message.ClientId, Version = "v-" + message.ClientId };
			}
		}

		[Fact]
		public async Task TwoClients_SendPostAndReplyThroughHandlers ()
		{
			var agentId = NewId ("Agent");
			using var agent = await ConnectAsync (agentId);
			using var main = await ConnectAsync (NewId ("Main"));
			var received = new TaskCompletionSource<TestMessage> ();
			var handlers = new MessageHandlerManager (agent.Client);
			Assert.True (await handlers.RegisterHandlerAsync (new VersionHandler ()));
			Assert.True (await handlers.RegisterHandlerAsync (new DefaultHandler<TestMessage> (m => received.TrySetResult (m))));
			Assert.True (await handlers.RegisterHandlerAsync (new PingHandler ()));

			// The TestMessage is addressed by ClientName and only sent, so its arrival is seen
			// through the TaskCompletionSource that the DefaultHandler completes.
			await main.Client.SendAsync (new TestMessage { ClientName = agentId, DelayResponse = 7 });
			var version = await main.Client.PostAsync<GetAgentVersionMessage, AgentVersionResult> (new GetAgentVersionMessage { ClientId = agentId });
			var ack = await main.Client.PostAsync<PingMessage, AckMessage> (new PingMessage { ClientId = agentId });

			Assert.Equal (7, (await received.Task.WaitAsync (TimeSpan.FromSeconds (5))).DelayResponse);
			Assert.Equal ("v-" + agentId, version.Version);
			Assert.Equal (agentId, ack.ClientId);
		}

		[Fact]
		public async Task RegisterHandlersAsync_RegistersEveryHandlerOfTheAssemblyThatItCan ()
		{
			var agentId = NewId ("Agent");
			using var agent = await ConnectAsync (agentId);
			using var main = await ConnectAsync (NewId ("Main"));

			// False means at least one handler of the assembly could not be registered; the post
			// below shows VersionHandler was still registered.
			Assert.False (await new MessageHandlerManager (agent.Client).RegisterHandlersAsync (typeof (MessagingTests).Assembly));

			var version = await main.Client.PostAsync<GetAgentVersionMessage, AgentVersionResult> (new GetAgentVersionMessage { ClientId = agentId });
			Assert.Equal ("v-" + agentId, version.Version);
		}

		[Fact]
		public async Task ConcurrentPosts_EachGetItsOwnResponse ()
		{
			var agentId = NewId ("Agent");
			using var agent = await ConnectAsync (agentId);
			using var main = await ConnectAsync (NewId ("Main"));
			await new MessageHandlerManager (agent.Client).RegisterHandlerAsync (new VersionHandler ());

			// Longer ids answer later, so responses arrive out of order.
			var ids = new[] { "client-number-one", "c2", "client3" };
			// Each post names the topic "xma/version/<agentId>" itself, since the ids in the
			// messages are not the agent's; WhenAll keeps request order, so results must match ids
			// although replies come as c2, client3, client-number-one.
			var results = await Task.WhenAll (ids.Select (id =>
				main.Client.PostAsync<GetAgentVersionMessage, AgentVersionResult> (new GetAgentVersionMessage { ClientId = id }, "xma/version/" + agentId)));

			Assert.Equal (ids.Select (id => "v-" + id), results.Select (r => r.Version));
		}

		[Fact]
		public async Task AHandlerThatThrows_ReachesTheCallerAsAnError ()
		{
			var agentId = NewId ("Agent");
			using var agent = await ConnectAsync (agentId);
			using var main = await ConnectAsync (NewId ("Main"));
			await new MessageHandlerManager (agent.Client).RegisterHandlerAsync (new VersionHandler ());

			// The handler's exception must reach the caller carrying its message, not surface as a
			// timeout.
			var error = await Assert.ThrowsAnyAsync<Exception> (() =>
				main.Client.PostAsync<GetAgentVersionMessage, AgentVersionResult> (new GetAgentVersionMessage { ClientId = "fail" }, "xma/version/" + agentId));

			Assert.Contains ("the handler failed", error.ToString ());
			Assert.DoesNotContain (typeof (TimeoutException).Name, error.ToString ());
		}

		[Fact]
		public async Task AReplyThatCantBePublished_EndsWithItsError ()
		{
			var agentId = NewId ("Agent");
			using var agent = await ConnectAsync (agentId);
			using var main = await ConnectAsync (NewId ("Main"), timeoutSecs: 1);
			var topics = new TopicGenerator ();
			topics.AddReplacement ("{client}", agentId);
			// Handlers reply through a MessagingClient built on FailingPublisher, while
			// subscribing and receiving go on through the agent's real MQTT client, so requests
			// arrive but every reply publish throws; "{client}" in topics is replaced by the agent
			// id.
			var publisher = new FailingPublisher (agent.MqttClient);
			var client = new MessagingClient (publisher, new MqttTopicEvaluator (new MqttConfiguration ()), topics, SerializationManager.Default, new MessagingConfiguration ());
			await new MessageHandlerManager (client).RegisterHandlerAsync (new VersionHandler ());

			// The post fails within the caller's 1 second timeout; the second second of waiting
			// catches any later publish attempts.
			await Assert.ThrowsAsync<MessagingException> (() => main.Client.PostAsync<GetAgentVersionMessage, AgentVersionResult> (new GetAgentVersionMessage { ClientId = "c1" }, "xma/version/" + agentId));
			await Task.Delay (1000);

			// The reply, then its error; nothing more.
			Assert.Equal (2, publisher.Publishes);
		}

		/// <summary>
		/// A client that stays connected while publishing keeps failing.
		/// </summary>
		sealed class FailingPublisher : IMqttClient
		{
			readonly IMqttClient inner;

			public FailingPublisher (IMqttClient inner) => this.inner = inner;

			/// <summary>
			/// A public field so Interlocked can increment it, since publishes may come from
			/// different threads.
			/// </summary>
			public int Publishes;

			/// <summary>
			/// Subscriptions to Disconnected are dropped and Dispose does nothing, leaving the
			/// inner client to its owning connection.
			/// </summary>
			public event EventHandler<MqttEndpointDisconnected> Disconnected { add { } remove { } }
			public string Id => inner.Id;
			public bool IsConnected => inner.IsConnected;
			public IObservable<MqttApplicationMessage> MessageStream => inner.MessageStream;
			public Task ConnectAsync (MqttClientCredentials credentials, MqttLastWill will = null, bool cleanSession = false) => inner.ConnectAsync (credentials, will, cleanSession);
			public Task SubscribeAsync (string topicFilter, MqttQualityOfService qos) => inner.SubscribeAsync (topicFilter, qos);
			public Task UnsubscribeAsync (params string[] topics) => inner.UnsubscribeAsync (topics);
			public Task DisconnectAsync () => inner.DisconnectAsync ();
			public void Dispose () { }

			public Task PublishAsync (MqttApplicationMessage message, MqttQualityOfService qos, bool retain = false)
			{
				Interlocked.Increment (ref Publishes);
				throw new IOException ("publishing failed");
			}
		}

		[Fact]
		public async Task APostNobodyAnswers_TimesOut ()
		{
			// No client has that id, and the caller waits 1 second, so the post must fail with a
			// MessagingException around a TimeoutException.
			using var main = await ConnectAsync (NewId ("Main"), timeoutSecs: 1);

			var error = await Assert.ThrowsAsync<MessagingException> (() =>
				main.Client.PostAsync<PingMessage, AckMessage> (new PingMessage { ClientId = NewId ("Nobody") }));

			Assert.IsType<TimeoutException> (error.InnerException);
		}

		[Fact]
		public async Task ClientMonitor_RaisesNotResponsiveWhenTheOtherSideStopsAnswering ()
		{
			var agentId = NewId ("Agent");
			// Not in a using, because the test disconnects it to silence the monitored side.
			var agent = await ConnectAsync (agentId);
			using var main = await ConnectAsync (NewId ("Main"));
			await new MessageHandlerManager (agent.Client).RegisterHandlerAsync (new PingHandler ());
			var notResponsive = new TaskCompletionSource<bool> ();
			using var monitor = new ClientMonitor (agentId, main.Client);
			monitor.ClientNotResponsive += (s, e) => notResponsive.TrySetResult (true);
			// For seven seconds, while the agent answers pings, the monitor must stay quiet; after
			// the disconnect it has 45 seconds to raise ClientNotResponsive.
			await monitor.StartAsync ();

			await Task.Delay (TimeSpan.FromSeconds (7));
			Assert.False (notResponsive.Task.IsCompleted);
			await agent.DisconnectAsync ();

			Assert.True (await notResponsive.Task.WaitAsync (TimeSpan.FromSeconds (45)));
		}

		[Fact]
		public async Task AClientThatDiesUnclean_IsSeenOnTheLastWillReceiver ()
		{
			using var main = await ConnectAsync (NewId ("Main"));
			var lastWills = await main.Client.Receiver.GetLastWillReceiverAsync ();
			var wills = new List<string> ();
			using var subscription = lastWills.Stream.Subscribe (wills.Add);
			using var relay = new Relay (broker.Port);
			var dyingId = NewId ("Dying");
			var closingId = NewId ("Closing");
			var dying = await ConnectAsync (dyingId, relay.Port);
			var closing = await ConnectAsync (closingId);

			// A client that disconnects on purpose leaves no last will; cutting the relay drops
			// the other's TCP connection without an MQTT disconnect, so the broker publishes its
			// will.
			await closing.DisconnectAsync ();
			relay.Cut ();

			await Mosquitto.WaitForAsync (() => wills.Any (), 5);
			// After the first will, half a second more lets a second one arrive before Single is
			// checked.
			await Task.Delay (500);
			Assert.Equal ($"Process '{dyingId}' died unexpectedly", Assert.Single (wills));
		}

		[Fact]
		public async Task ConnectAsync_FailsWithAMessagingErrorWhenTheServerCantBeReached ()
		{
			// A free port where nothing listens; the failure must come as a MessagingException
			// around an MqttClientException.
			var error = await Assert.ThrowsAsync<MessagingException> (() => ConnectAsync (NewId ("Main"), Mosquitto.FreePort ()));

			Assert.IsType<MqttClientException> (error.InnerException);
		}

		/// <summary>
		/// Forwards a loopback port to the broker until it is cut, as a lost network would.
		/// </summary>
		sealed class Relay : IDisposable
		{
			/// <summary>
			/// Port 0 lets the system pick a free port, read back through Port once Start has run.
			/// </summary>
			readonly TcpListener listener = new TcpListener (System.Net.IPAddress.Loopback, 0);
			readonly List<TcpClient> sockets = new List<TcpClient> ();

			public Relay (int target)
			{
				listener.Start ();
				// The accept loop runs for the relay's life: each accepted connection opens a
				// matching one to the target and copies bytes both ways, and both sockets are kept
				// so Cut can close them.
				Task.Run (async () => {
					while (true) {
						var inbound = await listener.AcceptTcpClientAsync ();
						var outbound = new TcpClient ("127.0.0.1", target);
						lock (sockets)
							sockets.AddRange (new[] { inbound, outbound });
						_ = inbound.GetStream ().CopyToAsync (outbound.GetStream ());
						_ = outbound.GetStream ().CopyToAsync (inbound.GetStream ());
					}
				});
			}

			public int Port => ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;

			public void Cut ()
			{
				// Every socket is closed with a timeout of 0, so both sides lose the connection
				// without any MQTT disconnect being sent.
				lock (sockets)
					sockets.ForEach (s => s.Client.Close (0));
			}

			public void Dispose ()
			{
				Cut ();
				listener.Stop ();
			}
		}
	}
}
