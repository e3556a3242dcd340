using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Xamarin.Messaging.Tests
{
	/// <summary>
	/// Debian's mosquitto, started on a free loopback port with a config of its own.
	/// </summary>
	public sealed class Mosquitto : IDisposable
	{
		readonly Process process;

		public Mosquitto ()
		{
			Port = FreePort ();
			var config = Path.Combine (Directory.CreateTempSubdirectory ().FullName, "mosquitto.conf");
			File.WriteAllText (config, $"listener {Port} 127.0.0.1\nallow_anonymous true\n");
			process = Process.Start (new ProcessStartInfo ("mosquitto", $"-c {config}") { RedirectStandardError = true, RedirectStandardOutput = true });
			for (var i = 0; i < 100; i++) {
				try {
					using (new TcpClient ("127.0.0.1", Port))
						return;
				} catch (SocketException) {
					Thread.Sleep (50);
				}
			}
			throw new InvalidOperationException ("mosquitto did not start");
		}

		public int Port { get; }

		public static int FreePort ()
		{
			var listener = new TcpListener (IPAddress.Loopback, 0);
			listener.Start ();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop ();
			return port;
		}

		public void Dispose ()
		{
			process.Kill ();
			process.WaitForExit ();
		}
	}
}
