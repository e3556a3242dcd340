/*
 * Runs a mosquitto broker as a child process for tests and opens MessagingConnection objects
 * against it. The constructor picks a free loopback port, writes a one-listener config into a new
 * temp folder, starts the process, and returns only once a TCP connect to that port succeeds.
 * ConnectAsync uses the stored address and port, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Client.Serialization;

namespace Xamarin.Messaging.Tests
{
	/// <summary>
	/// Debian's mosquitto, started on a free loopback port with a config of its own.
	/// </summary>
	public sealed class Mosquitto : IDisposable
	{
		readonly Process process;
		readonly string address;

		public Mosquitto () : this ("127.0.0.1")
		{
		}

		internal Mosquitto (string address)
		{
			this.address = address;
			Port = FreePort ();
			var config = Path.Combine (Directory.CreateTempSubdirectory ().FullName, "mosquitto.conf");
			// The listener binds only to the given address, and anonymous access lets clients in
			// with just their client id.
			File.WriteAllText (config, $"listener {Port} {address}\nallow_anonymous true\n");
			process = Process.Start (new ProcessStartInfo ("mosquitto", $"-c {config}") { RedirectStandardError = true, RedirectStandardOutput = true });
			// Up to 100 tries 50 ms apart (about five seconds); the first accepted connect ends
			// the constructor.
			for (var i = 0; i < 100; i++) {
				try {
					using (new TcpClient (address, Port))
						return;
				} catch (SocketException) {
					Thread.Sleep (50);
				}
			}
			throw new InvalidOperationException ("mosquitto did not start");
		}

		public int Port { get; }

		// As Agent.cs and MessagingService.cs make theirs.
		public async Task<MessagingConnection> ConnectAsync (string clientId, int? port = null, int timeoutSecs = 5)
		{
			var configuration = new MqttConfiguration ().AsMessagingDefault ();
			configuration.Port = port ?? Port;
			configuration.ConnectionTimeoutSecs = 2;
			var client = await MqttClient.CreateAsync (address, configuration);
			var topicGenerator = new TopicGenerator ();
			topicGenerator.AddReplacement ("{client}", clientId);
			topicGenerator.AddReplacement ("{agent}", clientId);
			var connection = new MessagingConnection (client, new MqttTopicEvaluator (configuration), topicGenerator,
				SerializationManager.Default, new MqttClientCredentials (clientId),
				new MessagingConfiguration { DefaultMessagePriority = MessagePriority.Medium, DefaultWaitingTimeoutSecs = timeoutSecs });
			await connection.ConnectAsync ();
			return connection;
		}

		public static int FreePort ()
		{
			// Port 0 lets the OS choose an unused port, which is read back; the listener is then
			// stopped so mosquitto can bind it.
			var listener = new TcpListener (IPAddress.Loopback, 0);
			listener.Start ();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop ();
			return port;
		}

		/// <summary>
		/// Waits for what another client or process does, failing when it has not happened in time.
		/// </summary>
		public static async Task WaitForAsync (Func<bool> condition, int seconds = 30)
		{
			// With the default 30 seconds this polls up to 300 times, 100 ms apart; the closing
			// Assert checks once more, so a late success still passes.
			for (var i = 0; i < seconds * 10 && !condition (); i++)
				await Task.Delay (100);
			Xunit.Assert.True (condition ());
		}

		public void Dispose ()
		{
			// Waiting after Kill means the broker has exited before Dispose returns.
			process.Kill ();
			process.WaitForExit ();
		}
	}
}
