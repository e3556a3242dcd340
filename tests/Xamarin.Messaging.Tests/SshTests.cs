/*
 * Integration tests that drive MessagingService and its SSH parts against the shared MacHost
 * fixture. They cover connecting by password, by PEM key and by an address that embeds the port,
 * and file transfer with caching and injected failures. They also cover the SCP client queue, key
 * generation and authorization, the host fingerprint, and sudo. Most tests connect through
 * host.ConnectAsync and disconnect at the end. FailingStream supplies controlled read and write
 * failures, and Mosquitto.WaitForAsync polls for the effects the tests wait on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Ssh;
using Xamarin.Messaging.Ssh.Exceptions;
using Xunit;

namespace Xamarin.Messaging.Tests
{
	[Collection (nameof (MacHost))]
	public class SshTests
	{
		readonly MacHost host;

		public SshTests (MacHost host) => this.host = host;

		static string Sha256 (string file) => Sha256 (File.ReadAllBytes (file));

		/// <summary>
		/// Lowercase hex of the SHA-256, the form the server-side checksum and cache-name
		/// assertions compare against.
		/// </summary>
		static string Sha256 (byte[] content) => Convert.ToHexString (SHA256.HashData (content)).ToLowerInvariant ();

		[Fact]
		public async Task ConnectAsync_WithAPassword_ConnectsOverSshAndDisconnects ()
		{
			var service = new MessagingService ();
			var events = new List<string> ();
			service.Connecting += (s, e) => events.Add ("Connecting:" + e.Port);
			service.Connected += (s, e) => events.Add ("Connected");
			service.Disconnected += (s, e) => events.Add ("Disconnected:" + e);

			var result = await service.ConnectAsync (host.Address, host.User, host.Password, host.Settings (), CancellationToken.None);

			Assert.True (result.IsConnected);
			Assert.True (service.IsConnected);
			// The fingerprint is expected as uppercase hex byte pairs joined by hyphens, e.g.
			// "0A-1B-2C".
			Assert.Matches ("^([0-9A-F]{2}-)+[0-9A-F]{2}$", service.Fingerprint);
			Assert.Equal ("/home/" + host.User, await service.Ssh.Commands.GetHomeDirectoryAsync ());
			await service.DisconnectAsync ();
			Assert.False (service.IsConnected);
			// The events must arrive in exactly this order: Connecting carries the SSH port, and
			// Disconnected formats its argument as "Closed".
			Assert.Equal (new[] { "Connecting:" + host.Port, "Connected", "Disconnected:Closed" }, events);
		}

		[Fact]
		public async Task ConnectAsync_WithThePemKey_Connects ()
		{
			var service = new MessagingService ();

			var result = await service.ConnectAsync (host.Address, host.User, new CustomSshInformationProvider (host.KeyFile), host.Settings (), CancellationToken.None);

			Assert.True (result.IsConnected);
			Assert.Equal (host.User, (await service.Ssh.Commands.RunCommandAsync ("whoami")).Trim ());
			await service.DisconnectAsync ();
		}

		[Fact]
		public async Task ConnectAsync_WithAWrongPassword_ReturnsTheAuthenticationError ()
		{
			var service = new MessagingService ();

			var result = await service.ConnectAsync (host.Address, host.User, "wrong-password", host.Settings (), CancellationToken.None);

			Assert.False (result.IsConnected);
			Assert.IsType<MessagingAuthenticationException> (result.ErrorInfo.SourceException);
		}

		[Fact]
		public async Task ConnectAsync_UsesThePortGivenApartFromTheAddress ()
		{
			var service = new MessagingService ();

			var result = await service.ConnectAsync (host.Address, host.User, host.Password, new ConnectionSettings { SshPort = host.Port, ConnectMqtt = false }, CancellationToken.None);
			// SshPort is set to 1 here, so this connect succeeds only if the port written in the
			// address takes precedence over the settings.
			var withPort = await new MessagingService ().ConnectAsync ($"{host.Address}:{host.Port}", host.User, host.Password, new ConnectionSettings { SshPort = 1, ConnectMqtt = false }, CancellationToken.None);

			Assert.True (result.IsConnected);
			Assert.True (withPort.IsConnected);
			await service.DisconnectAsync ();
		}

		[Fact]
		public async Task FileManager_UploadsDownloadsChecksAndDeletes ()
		{
			var service = await host.ConnectAsync ();
			// A random six-character suffix gives each run its own app folder on the server.
			var app = "App" + Guid.NewGuid ().ToString ("N").Substring (0, 6);
			var local = Directory.CreateTempSubdirectory ().FullName;
			var source = Path.Combine (local, "source.txt");
			File.WriteAllText (source, "uploaded content " + app);
			var home = await service.Ssh.Commands.GetHomeDirectoryAsync ();

			using (var stream = File.OpenRead (source))
				Assert.True (await service.FileManager.UploadFileAsync (stream, app, "s1", "dir/a.txt"));
			// The same content again comes from the server's cache.
			using (var stream = File.OpenRead (source))
				Assert.True (await service.FileManager.UploadFileAsync (stream, app, "s1", "dir/b.txt"));
			using (var stream = File.OpenRead (source))
				Assert.True (await service.FileManager.UploadFileAsync (stream, PlatformPath.GetServerBuildPath (home, app, "s1", "dir/sub/c.txt"), checkIntegrity: true, logProgress: false));

			// A source whose reading fails halfway is sent whole: by the transfer's retry (one failure), or when
			// the retry fails too, by the upload's next attempt (two failures).
			var content = RandomNumberGenerator.GetBytes (300000);
			foreach (var failures in new[] { 1, 2 }) {
				using (var stream = new FailingStream (content, failures))
					Assert.True (await service.FileManager.UploadFileAsync (stream, app, "s1", $"big{failures}.bin", useCache: false).WaitAsync (TimeSpan.FromSeconds (60)));
				Assert.Equal (Sha256 (content), await service.Ssh.GetFileChecksumAsync (app, "s1", $"big{failures}.bin"));
			}
			Assert.True (await service.FileManager.FileExistsAsync (app, "s1", "dir/b.txt"));
			// The cache folder is expected to hold an entry named after the content's SHA-256.
			Assert.Contains (Sha256 (source), await service.Ssh.Commands.RunCommandAsync ($"ls {MessagingContext.GetXmaCachePath (home)}"));
			Assert.Equal (Sha256 (source), await service.Ssh.GetFileChecksumAsync (app, "s1", "dir/a.txt"));
			// Three matches are expected, one each for a.txt, b.txt and sub/c.txt, so the
			// directory checksum must include the subfolder.
			Assert.Equal (3, (await service.Ssh.GetDirectoryChecksumAsync (app, "s1", "dir")).Count (c => c == Sha256 (source)));
			await service.FileManager.DownloadFileAsync (app, "s1", "dir/a.txt", Path.Combine (local, "a.txt"));
			var copy = Path.Combine (local, "copy");
			await service.FileManager.DownloadDirectoryAsync (PlatformPath.GetServerBuildPath (home, app, "s1", "dir"), copy);
			Assert.Equal (File.ReadAllText (source), File.ReadAllText (Path.Combine (local, "a.txt")));
			// The remote tree, once, in the same layout.
			Assert.Equal (new[] { "a.txt", "b.txt", "sub/c.txt" }, Directory.GetFiles (copy, "*", SearchOption.AllDirectories).Select (file => Path.GetRelativePath (copy, file)).Order ());
			await service.FileManager.DeleteFileAsync (app, "s1", "dir/a.txt");
			Assert.False (await service.FileManager.FileExistsAsync (app, "s1", "dir/a.txt"));
			// Once the file is deleted, downloading it must raise FileNotFoundException rather
			// than produce an empty file.
			await Assert.ThrowsAsync<FileNotFoundException> (() => service.FileManager.DownloadFileAsync (app, "s1", "dir/a.txt", Path.Combine (local, "gone.txt")));
			await service.DisconnectAsync ();
		}

		[Fact]
		public async Task ScpClient_AWaitingTransferGoesOnWhenTheBusyOnesFail ()
		{
			var service = await host.ConnectAsync ();
			var scp = service.SshMessagingConnection.ScpClient;
			var file = (await service.Ssh.Commands.GetHomeDirectoryAsync ()) + "/waited.txt";
			await service.Ssh.Commands.RunCommandAsync ($"echo waited > {file}");
			// One empty stream is shared by all five failing downloads, so BlockedWrites counts
			// their writes together; only its Write behaviour matters here.
			var failing = new FailingStream (new byte[0], readFailures: 0);

			// Five transfers, one after the other, take all the clients allowed, so a sixth waits for one.
			for (var i = 1; i <= 5; i++) {
				// LongRunning asks for a dedicated thread for the start of each download, because
				// the stream's Write blocks its caller synchronously.
				_ = Task.Factory.StartNew (() => scp.DownloadAsync (file, failing), TaskCreationOptions.LongRunning);
				// Waiting for the count to reach i ensures download i holds a client before the
				// next one starts.
				await Mosquitto.WaitForAsync (() => failing.BlockedWrites == i);
			}
			var waited = new MemoryStream ();
			// Unwrap yields the download task itself rather than the task that merely started it.
			var download = Task.Factory.StartNew (() => scp.DownloadAsync (file, waited), TaskCreationOptions.LongRunning).Unwrap ();
			// The pause gives the sixth download time to queue behind the five busy ones.
			await Task.Delay (1500);
			// The five fail one after the other, and each fails again on a new client (one connection at a time);
			// the clients are disposed, none comes back to the queue.
			for (var i = 1; i <= 5; i++) {
				failing.FailWrites.Release ();
				// A count of 5 + i means the released transfer has retried and blocked again on a
				// new client.
				await Mosquitto.WaitForAsync (() => failing.BlockedWrites == 5 + i);
			}
			// The five retries are released together, which frees clients so the waiting download
			// can proceed.
			failing.FailWrites.Release (5);

			await download.WaitAsync (TimeSpan.FromSeconds (30));
			Assert.Equal ("waited\n", System.Text.Encoding.UTF8.GetString (waited.ToArray ()));
			await service.DisconnectAsync ();
		}

		/// <summary>
		/// A stream whose reading fails halfway the first times, and whose each write waits for <see cref="FailWrites"/>, then fails.
		/// </summary>
		sealed class FailingStream : MemoryStream
		{
			int readFailures, blockedWrites;

			/// <summary>
			/// Content comes from the byte array; readFailures sets how many reads past the
			/// midpoint will throw.
			/// </summary>
			public FailingStream (byte[] content, int readFailures) : base (content) => this.readFailures = readFailures;

			public SemaphoreSlim FailWrites { get; } = new SemaphoreSlim (0);

			public int BlockedWrites => blockedWrites;

			public override int Read (byte[] buffer, int offset, int count)
			{
				// A failing read throws before reading anything, so Position stays put; with
				// 300000 bytes, reads at or past 150000 throw until the count reaches zero.
				if (Position >= Length / 2 && readFailures > 0) {
					readFailures--;
					throw new IOException ("The read failed.");
				}
				return base.Read (buffer, offset, count);
			}

			public override void Write (byte[] buffer, int offset, int count)
			{
				// The count goes up before blocking and never comes down, so it counts every write
				// that has started, whether it has failed yet or not.
				Interlocked.Increment (ref blockedWrites);
				FailWrites.Wait ();
				throw new IOException ("The write failed.");
			}
		}

		[Fact]
		public async Task SshCommands_GenerateAndAuthorizeKeys_ThenConnectWithThem ()
		{
			var service = await host.ConnectAsync ();
			// The cast reaches the key methods on the concrete SshCommands type.
			var commands = (SshCommands)service.Ssh.Commands;
			var dir = Directory.CreateTempSubdirectory ().FullName;
			string publicKey = Path.Combine (dir, "id_rsa.pub"), privateKey = Path.Combine (dir, "id_rsa");

			await commands.GenerateSshKeysAsync (service.Ssh.Scp, publicKey, privateKey);
			Assert.False (await commands.HasAuthorizedKeyAsync (publicKey));
			await commands.AddAuthorizedKeyAsync (publicKey, service.Ssh.Scp);
			Assert.True (await commands.HasAuthorizedKeyAsync (publicKey));

			var withKey = new MessagingService ();
			Assert.True ((await withKey.ConnectAsync (host.Address, host.User, new CustomSshInformationProvider (privateKey), host.Settings (), CancellationToken.None)).IsConnected);
			await withKey.DisconnectAsync ();
			await commands.RemoveAuthorizedKeyAsync (publicKey, service.Ssh.Scp);
			Assert.False (await commands.HasAuthorizedKeyAsync (publicKey));
			// The only authorized key is removed too.
			await commands.RunCommandAsync ("mv ~/.ssh/authorized_keys ~/.ssh/authorized_keys.saved");
			try {
				await commands.AddAuthorizedKeyAsync (publicKey, service.Ssh.Scp);
				await commands.RemoveAuthorizedKeyAsync (publicKey, service.Ssh.Scp);
				Assert.False (await commands.HasAuthorizedKeyAsync (publicKey));
			} finally {
				await commands.RunCommandAsync ("mv ~/.ssh/authorized_keys.saved ~/.ssh/authorized_keys");
			}
			await service.DisconnectAsync ();
		}

		[Fact]
		public async Task SshFingerprintRetriever_ReadsTheHostKey ()
		{
			var service = await host.ConnectAsync ();

			// The fingerprint is read with a separate retriever using the host name, the loopback
			// address and the SSH port, and it must match the one the connection reported.
			var fingerprint = await new SshFingerprintRetriever ().RetrieveFingerprintAsync (host.Address, IPAddress.Loopback, host.Port);

			Assert.Equal (service.Fingerprint, fingerprint);
			await service.DisconnectAsync ();
		}

		[Fact]
		public async Task RunSudoCommandAsync_RunsAsRootWithThePassword ()
		{
			var service = await host.ConnectAsync ();

			var output = await service.Ssh.Commands.RunSudoCommandAsync ("sudo whoami", host.Password.ToSecureString ());

			// ToList gathers every value the output emits, and they are joined with newlines so
			// "root" can appear on any line.
			Assert.Contains ("root", await output.ToList ().Select (lines => string.Join ("\n", lines)).FirstAsync ());
			// A wrong sudo password must surface as SshRootAuthenticationException.
			await Assert.ThrowsAsync<SshRootAuthenticationException> (() => service.Ssh.Commands.RunSudoCommandAsync ("sudo whoami", "wrong".ToSecureString ()));
			await service.DisconnectAsync ();
		}
	}
}
