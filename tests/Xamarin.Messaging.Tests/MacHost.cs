/*
 * Runs stubs/mac/start.sh and keeps the address, SSH port, user, password and key file it prints
 * as KEY=VALUE lines; ConnectionSettings and connected MessagingService instances for the tests
 * are built from these values and the agent zips folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Ssh;
using Xunit;

namespace Xamarin.Messaging.Tests
{
	/// <summary>
	/// The Mac host stand-in (stubs/mac/start.sh), started once for the tests that need it.
	/// </summary>
	public sealed class MacHost
	{
		public MacHost ()
		{
			var start = Process.Start (new ProcessStartInfo ("bash", Path.Combine (RepositoryPath, "stubs", "mac", "start.sh")) { RedirectStandardOutput = true });
			// Each line is split at its first '=' only, so values may contain '='; a repeated key
			// makes ToDictionary throw, and a line without '=' fails on pair[1].
			var values = start.StandardOutput.ReadToEnd ().Split ('\n', StringSplitOptions.RemoveEmptyEntries)
				.Select (line => line.Split ('=', 2)).ToDictionary (pair => pair[0], pair => pair[1]);
			start.WaitForExit ();
			if (start.ExitCode != 0)
				throw new InvalidOperationException ("stubs/mac/start.sh failed");
			Address = values["XMA_MAC_ADDRESS"];
			Port = int.Parse (values["XMA_MAC_PORT"]);
			User = values["XMA_MAC_USER"];
			Password = values["XMA_MAC_PASSWORD"];
			KeyFile = values["XMA_MAC_KEY"];
		}

		public static string RepositoryPath {
			get {
				// Walks up from the test binaries until a folder holds stubs/mac/start.sh; if none
				// does, GetDirectoryName finally returns null and Path.Combine throws.
				var dir = AppContext.BaseDirectory;
				while (!File.Exists (Path.Combine (dir, "stubs", "mac", "start.sh")))
					dir = Path.GetDirectoryName (dir);
				return dir;
			}
		}

		public string Address { get; }
		public int Port { get; }
		public string User { get; }
		public string Password { get; }
		public string KeyFile { get; }

		public static string AgentsPath => Path.Combine (RepositoryPath, "stubs", "bin", "agents");

		public ConnectionSettings Settings (bool mqtt = false) => new ConnectionSettings { SshPort = Port, ConnectMqtt = mqtt, ZipsPath = AgentsPath };

		public async Task<MessagingService> ConnectAsync (bool mqtt = false)
		{
			var service = new MessagingService ();
			var result = await service.ConnectAsync (Address, User, Password, Settings (mqtt), CancellationToken.None);
			result.ErrorInfo?.Throw ();
			// The result's message becomes the assertion text when the connection failed without
			// an error to rethrow.
			Assert.True (result.IsConnected, result.Message);
			return service;
		}
	}

	[CollectionDefinition (nameof (MacHost))]
	public class MacHostCollection : ICollectionFixture<MacHost>
	{
	}
}
