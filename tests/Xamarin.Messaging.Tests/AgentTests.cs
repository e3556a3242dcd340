/*
 * End-to-end tests of the agent side of messaging, run against a live broker from the Mosquitto
 * class fixture and the host shared through the MacHost collection. Some tests launch the Build
 * agent executable under mono, passing the broker's port, a session id and the version on its
 * command line. They watch its standard output for the "XMA-Initialized-<session>" marker and then
 * talk to it over MQTT, playing the broker themselves. Others go through MessagingService over SSH
 * and check agent statuses, process ids and files on the host. Tests in one xUnit collection share
 * the host and do not run in parallel, so the tests stop, kill or disconnect what they start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Ssh;
using Xamarin.Messaging.Ssh.Exceptions;
using Xunit;

namespace Xamarin.Messaging.Tests
{
	[Collection (nameof (MacHost))]
	public class AgentTests : IClassFixture<Mosquitto>
	{
		readonly MacHost host;
		readonly Mosquitto mosquitto;

		public AgentTests (MacHost host, Mosquitto mosquitto)
		{
			this.host = host;
			this.mosquitto = mosquitto;
		}

		/// <summary>
		/// The tests connect under the broker's or an agent's own client id so the connection takes
		/// that role, allowing 10 seconds to connect.
		/// </summary>
		Task<MessagingConnection> ConnectAsync (string clientId) => mosquitto.ConnectAsync (clientId, timeoutSecs: 10);

		// The Build agent program as launchctl starts it on the host, here against the tests' mosquitto.
		(Process process, List<string> output) StartBuildAgent (string sessionId, string arguments = "")
		{
			// The path is fixed to the Debug net48 output in the repository, so the Build project
			// must already be built in that configuration.
			var exe = Path.Combine (MacHost.RepositoryPath, "stubs", "Build", "bin", "Debug", "net48", "Build.exe");
			// Extra arguments are appended as they are, so each must be a single token without
			// spaces; the version is the one MessagingContext reports here, which the replies and
			// the log folder are checked against below.
			var process = Process.Start (new ProcessStartInfo ("mono", $"--debug {exe} -port={mosquitto.Port} -sessionId={sessionId} -version={MessagingContext.GetVersion ()} {arguments}") { RedirectStandardOutput = true });
			var output = new List<string> ();
			// Output lines arrive on another thread while the test polls the list, so adds take a
			// lock on it; the null Data raised at end of stream is skipped.
			process.OutputDataReceived += (s, e) => { lock (output) if (e.Data != null) output.Add (e.Data); };
			// Reading has to begin before the test waits for the marker, or OutputDataReceived is
			// never raised.
			process.BeginOutputReadLine ();
			return (process, output);
		}

		[Fact]
		public async Task AgentProgram_RunsAnswersAndStopsOnStopAgentMessage ()
		{
			// The test connects under the broker's client id and answers pings, so the agent finds
			// something replying as the broker.
			using var broker = await ConnectAsync (BrokerInfo.Instance.ClientId);
			await new MessageHandlerManager (broker.Client).RegisterHandlerAsync (new PingHandler ());
			var (agent, output) = StartBuildAgent ("s1");
			try {
				// The marker carries the session id given on the command line, so only this
				// agent's initialization ends the wait.
				await Mosquitto.WaitForAsync (() => output.Contains ("XMA-Initialized-s1"));
				// The id the agent prints for itself must be the pid of the mono process started
				// here.
				Assert.Contains ($"AgentProcessId:{agent.Id}", output);

				var id = BuildAgentInfo.Instance.ClientId;
				// Three round trips through the agent: a ping echoes the agent's client id, a
				// TestMessage whose last argument is 16 returns 16 bytes of Data, and the version
				// query returns the version from the command line.
				Assert.Equal (id, (await broker.Client.PostAsync<PingMessage, AckMessage> (new PingMessage { ClientId = id })).ClientId);
				Assert.Equal (16, (await broker.Client.PostAsync<TestMessage, TestResult> (new TestMessage (10, 0, 16) { ClientName = "Build" })).Data.Length);
				Assert.Equal (MessagingContext.GetVersion (), (await broker.Client.PostAsync<GetAgentVersionMessage, AgentVersionResult> (new GetAgentVersionMessage { ClientId = id })).Version);
				// Without -logsPath the log is expected in ~/Library/Logs under a folder named
				// after the version, as the single file ending in ".<pid>.Build.log".
				var logs = Path.Combine (Environment.GetEnvironmentVariable ("HOME"), "Library", "Logs", "Xamarin.Messaging-" + MessagingContext.GetVersion ());
				var log = Directory.GetFiles (logs, $"*.{agent.Id}.Build.log").Single ();
				Assert.Contains ("XMA-Initialized-s1", File.ReadAllText (log));

				// The stop message is sent, not posted, so no reply is awaited; the process
				// exiting within 15 seconds is the only check.
				await broker.Client.SendAsync (new StopAgentMessage { ClientId = id });
				Assert.True (agent.WaitForExit (15000));
			} finally {
				// Killing here means no agent outlives a failed assertion.
				if (!agent.HasExited)
					agent.Kill ();
			}
		}

		[Fact]
		public async Task AgentProgram_ExitsWhenTheBrokerStopsAnswering ()
		{
			// This connection is disconnected by hand below rather than disposed, since losing it
			// is what the test provokes.
			var broker = await ConnectAsync (BrokerInfo.Instance.ClientId);
			var handlers = new MessageHandlerManager (broker.Client);
			await handlers.RegisterHandlerAsync (new PingHandler ());
			// A fresh temporary folder is given as -logsPath; the version folder is expected to be
			// created beneath it.
			var logs = Directory.CreateTempSubdirectory ().FullName;
			var (agent, output) = StartBuildAgent ("s2", $"-logsPath={logs}");
			try {
				await Mosquitto.WaitForAsync (() => output.Contains ("XMA-Initialized-s2"));
				// The log goes where the command line says.
				Assert.Single (Directory.GetFiles (Path.Combine (logs, "Xamarin.Messaging-" + MessagingContext.GetVersion ()), $"*.{agent.Id}.Build.log"));
				// While pings are answered, the agent must still run after six seconds, so the
				// exit checked below can only follow the disconnect.
				await Task.Delay (6000);
				Assert.False (agent.HasExited);

				await broker.DisconnectAsync ();

				// The agent gets up to 50 seconds to notice the silent broker and exit.
				Assert.True (agent.WaitForExit (50000));
			} finally {
				if (!agent.HasExited)
					agent.Kill ();
			}
		}

		[Fact]
		public async Task MessagingService_InstallsStartsAndFindsTheBroker ()
		{
			await host.ConnectAsync ();
			// A service of its own is built so Disconnected is subscribed before connecting.
			var service = new MessagingService ();
			var disconnected = new List<ClientDisconnectedReason> ();
			service.Disconnected += (s, e) => disconnected.Add (e);

			// With mqtt true the connection is expected to go through SSH, leave the broker
			// running on the host, and connect to it.
			var result = await service.ConnectAsync (host.Address, host.User, host.Password, host.Settings (mqtt: true), CancellationToken.None);
			// A failed connection rethrows its stored error here, so the test shows the cause
			// rather than only a false IsConnected.
			result.ErrorInfo?.Throw ();

			Assert.True (result.IsConnected);
			Assert.Equal (AgentStatus.Running, service.GetAgentStatus (BrokerInfo.Instance));
			// The count of /tmp/Broker-<version>-* folders is taken now and compared after the
			// second connection.
			var uploads = await service.Ssh.Commands.RunCommandAsync ($"ls -d /tmp/Broker-{MessagingContext.GetVersion ()}-* | wc -l");
			await service.DisconnectAsync ();
			// A disconnect asked for by the caller must raise Disconnected exactly once, with
			// reason Closed.
			Assert.Equal (new[] { ClientDisconnectedReason.Closed }, disconnected);

			var second = await host.ConnectAsync (mqtt: true);
			Assert.Equal (AgentStatus.Running, second.GetAgentStatus (BrokerInfo.Instance));
			// Installed already: no new upload of Broker.zip.
			Assert.Equal (uploads, await second.Ssh.Commands.RunCommandAsync ($"ls -d /tmp/Broker-{MessagingContext.GetVersion ()}-* | wc -l"));
			await second.DisconnectAsync ();
		}

		[Fact]
		public async Task StartAgentAsync_InstallsAndStartsTheBuildAgent_StopAgentAsyncStopsIt ()
		{
			var service = await host.ConnectAsync (mqtt: true);
			var home = await service.Ssh.Commands.GetHomeDirectoryAsync ();
			// The install path on the host is the agent's TargetPath with the local messaging root
			// swapped for the one under the remote home directory, then put in Unix form.
			var installPath = PlatformPath.GetPathForUnix (Path.Combine (BuildAgentInfo.Instance.TargetPath.Replace (MessagingContext.GetXmaPath (), MessagingContext.GetXmaPath (home))));
			// A file that differs from the zip's fails the install check, so the agent is installed again.
			await service.Ssh.Commands.RunCommandAsync ($"mkdir -p {installPath} && echo changed > {installPath}/Build.exe");
			var statuses = new List<AgentStatus> ();
			// Only the Build agent's statuses are kept, since other agents' status changes come
			// through the same event.
			service.AgentStatusChanged += (s, e) => { if (e.Agent.Name == "Build") statuses.Add (e.Status); };

			var result = await service.StartAgentAsync (BuildAgentInfo.Instance);
			result.ErrorInfo?.Throw ();

			Assert.True (result.Started);
			// Running comes from StartAgentAsync and from the agent's own status message.
			Assert.Equal (new[] { AgentStatus.Installing, AgentStatus.Starting, AgentStatus.Running }, statuses.Distinct ());
			Assert.Equal (AgentStatus.Running, service.GetAgentStatus (BuildAgentInfo.Instance));
			// The broker's process, then the Build agent's.
			Assert.Equal (2, service.AgentProcesses.Count ());
			var pid = service.AgentProcesses.Last ();
			// ps prints the command line of that pid, which must name Build.exe.
			Assert.Contains ("Build.exe", await service.Ssh.Commands.RunCommandAsync ($"ps -o args= -p {pid}"));
			await service.StopAgentAsync (BuildAgentInfo.Instance);
			// The wait polls kill -0 on the old pid and ends once the command fails, that is once
			// the process is gone.
			await Mosquitto.WaitForAsync (() => !service.Ssh.Commands.TryRunCommandAsync ($"kill -0 {pid}").Result, 15);

			// The broker tells that the agent has left, so a second start starts it again.
			await Mosquitto.WaitForAsync (() => service.GetAgentStatus (BuildAgentInfo.Instance) == AgentStatus.Disconnected, 60);
			(await service.StartAgentAsync (BuildAgentInfo.Instance)).ErrorInfo?.Throw ();
			// A restarted agent must run under a new pid and still answer a ping through the
			// service's own messaging client.
			Assert.NotEqual (pid, service.AgentProcesses.Last ());
			var id = BuildAgentInfo.Instance.ClientId;
			Assert.Equal (id, (await service.MessagingClient.PostAsync<PingMessage, AckMessage> (new PingMessage { ClientId = id })).ClientId);
			await service.StopAgentAsync (BuildAgentInfo.Instance);
			await service.DisconnectAsync ();
		}

		[Fact]
		public async Task StartAgentAsync_FailsWhenTheAgentDoesNotStartInTime ()
		{
			// The zips folder holds the real Broker.zip and a Broken.zip whose only entry,
			// Broken.exe, is plain text, so the broker can start but the Broken agent never prints
			// its initialization marker.
			var zips = Directory.CreateTempSubdirectory ().FullName;
			File.Copy (Path.Combine (MacHost.AgentsPath, "Broker.zip"), Path.Combine (zips, "Broker.zip"));
			using (var zip = ZipFile.Open (Path.Combine (zips, "Broken.zip"), ZipArchiveMode.Create))
				using (var writer = new StreamWriter (zip.CreateEntry ("Broken.exe").Open ()))
					writer.Write ("not a program");
			var settings = host.Settings (mqtt: true);
			settings.ZipsPath = zips;
			var service = new MessagingService ();
			(await service.ConnectAsync (host.Address, host.User, host.Password, settings, CancellationToken.None)).ErrorInfo?.Throw ();
			// The start timeout is lowered to 3 seconds only after connecting, so the broker's
			// start keeps the default and only the agent's start is cut short.
			service.Settings.StartProcessTimeoutSecs = 3;
			var broken = new AgentInfo ("Broken");

			var result = await service.StartAgentAsync (broken);

			Assert.False (result.Started);
			// The timeout must arrive wrapped, as an AgentInitializationException whose inner
			// exception is a TimeoutException, and the agent's status must end as Failed.
			Assert.IsType<TimeoutException> (Assert.IsType<AgentInitializationException> (result.ErrorInfo.SourceException).InnerException);
			Assert.Equal (AgentStatus.Failed, service.GetAgentStatus (broken));
			await service.DisconnectAsync ();
		}

		[Fact]
		public void ProcessInitialization_IsReadFromTheAgentOutput ()
		{
			var service = new MessagingService ();
			// The probe exposes the protected CheckProcessInitialization for a Build.exe agent
			// with session s1, fed with raw output text.
			var commands = new MessagingLocalCommandsProbe (service);

			// Text without a marker gives false, and so does the marker of another session;
			// "AgentProcessId:42" with "XMA-Initialized-s1" gives true and records 42 with the
			// collector, here the service; "XMA-Failed-s1-" followed by text throws a
			// MessagingException whose message holds that text.
			Assert.False (commands.Check ("starting"));
			Assert.False (commands.Check ("AgentProcessId:42\nXMA-Initialized-other"));
			Assert.True (commands.Check ("AgentProcessId:42\nXMA-Initialized-s1\n"));
			Assert.Equal (new[] { 42 }, service.AgentProcesses);
			var failure = Assert.Throws<MessagingException> (() => commands.Check ("XMA-Failed-s1-no broker"));
			Assert.Contains ("no broker", failure.Message);
		}

		class MessagingLocalCommandsProbe : MessagingLocalCommands
		{
			public MessagingLocalCommandsProbe (IAgentProcessCollector collector) : base (collector, false)
			{
			}

			public bool Check (string output) => CheckProcessInitialization (output, "Build.exe", "s1");
		}

		[Fact]
		public async Task RunAsync_KeepsWhatTheProcessSaidBeforeItWasSubscribedTo ()
		{
			// It says its line at once and exits after the subscription: .NET may raise Exited before the last output.
			var output = new Process ().RunAsync (new ProcessStartInfo ("sh", "-c \"echo started; sleep 2\"") { RedirectStandardOutput = true });
			// The second of waiting lets the process print its line before ToList subscribes,
			// which is the case under test.
			await Task.Delay (1000);

			// ToList completes only when the output stream ends; the 10 second Timeout turns a
			// stream that never completes into a failure instead of a hang.
			Assert.Contains ("started", await output.ToList ().Timeout (TimeSpan.FromSeconds (10)));
		}

		[Fact]
		public async Task ConnectAsync_WithoutSsh_ReachesTheBrokerAtTheAddressGiven ()
		{
			using var remote = new Mosquitto ("127.0.0.2");
			using var broker = await remote.ConnectAsync (BrokerInfo.Instance.ClientId);
			var handlers = new MessageHandlerManager (broker.Client);
			await handlers.RegisterHandlerAsync (new PingHandler ());
			// Pings and GetActiveAgentsMessage are answered, the latter with an empty agent list,
			// so both requests succeed if the service makes them.
			await handlers.RegisterHandlerAsync (new DefaultHandler<GetActiveAgentsMessage, GetActiveAgentsResult> (m => new GetActiveAgentsResult { ActiveAgents = new AgentInfo[0] }));
			var service = new MessagingService ();

			// With ConnectSsh and StartBroker false the service goes straight to MQTT at the
			// "address:port" string.
			var result = await service.ConnectAsync ($"127.0.0.2:{remote.Port}", new ConnectionSettings { ConnectSsh = false, StartBroker = false }, CancellationToken.None);

			result.ErrorInfo?.Throw ();
			Assert.True (result.IsConnected);
			await service.DisconnectAsync ();
		}

		[Fact]
		public async Task AgentMonitor_LeavesTheServiceOnceDisposed ()
		{
			var service = new MessagingService ();
			// The monitor is created and disposed at once on an unconnected service; the test
			// passes if the disconnect below does not throw.
			new AgentMonitor (BuildAgentInfo.Instance, service).Dispose ();

			// Disconnected no longer reaches the disposed monitor.
			await service.DisconnectAsync ();
		}

		[Fact]
		public async Task LocalMode_SaysWhenTheBrokerCantStartOnThisMachine ()
		{
			var service = new MessagingService ();
			// With no SSH, the broker has to start on this machine from the agent zips, within 10
			// seconds.
			var settings = new ConnectionSettings { ConnectSsh = false, ZipsPath = MacHost.AgentsPath, StartProcessTimeoutSecs = 10 };

			var result = await service.ConnectAsync ("127.0.0.1", settings, CancellationToken.None);

			Assert.False (result.IsConnected);
			// Linux runs no .exe by itself (no binfmt_misc for Mono here), so the broker does not start.
			Assert.IsType<AgentInitializationException> (result.ErrorInfo.SourceException);
		}
	}
}
