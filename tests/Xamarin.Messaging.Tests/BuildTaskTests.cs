/*
 * Tests the example MSBuild tasks that work through the build host of the shared MacHost fixture.
 * Some run whole example builds with dotnet msbuild and search the log text. Others execute
 * SayHello, CountLines, VerifyBuildSignature and SayGoodbye directly on a TestBuildEngine whose
 * Errors, Warnings and Messages collect what the tasks log. xUnit makes a new instance for each
 * test, so each test gets its own random session id and obj/<session> folder. Tasks that work
 * remotely need SayHello (Connect) first and SayGoodbye (Disconnect) afterwards under that same
 * session id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Example.Tasks;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xamarin.Messaging.Build.Client;
using Xamarin.Messaging.Build.Client.Tasks;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace Xamarin.Messaging.Tests
{
	[Collection (nameof (MacHost))]
	public class BuildTaskTests
	{
		readonly MacHost host;
		readonly TestBuildEngine engine = new TestBuildEngine ();
		/// <summary>
		/// "test" plus the first eight hex digits of a new Guid, so sessions of different tests
		/// never share a connection or folder.
		/// </summary>
		readonly string sessionId = "test" + Guid.NewGuid ().ToString ("N").Substring (0, 8);

		public BuildTaskTests (MacHost host) => this.host = host;

		/// <summary>
		/// The agent zips that the example tasks' build output carries in its agents folder.
		/// </summary>
		static string ExampleAgents => Path.Combine (MacHost.RepositoryPath, "examples", "ExampleTasks", "bin", "Debug", "netstandard2.0", "agents");

		/// <summary>
		/// Address and user default to null to test the cases without a server; a port of 0 means
		/// the host's SSH port.
		/// </summary>
		SayHello SayHello (string address = null, string user = null, bool continueOnDisconnected = false, string projectDirectory = "/projects/App", int port = 0) => new SayHello {
			BuildEngine = engine,
			SessionId = sessionId,
			AppName = "TestApp",
			IntermediateDir = "obj/",
			ProjectDirectory = projectDirectory,
			MtbsBuildsPath = "~/Library/Caches/Xamarin/mtbs/builds",
			ServerAddress = address,
			ServerSshPort = port == 0 ? host.Port : port,
			ServerUser = user,
			ServerPassword = host.Password,
			AgentsDirectory = ExampleAgents,
			ContinueOnDisconnected = continueOnDisconnected,
		};

		/// <summary>
		/// The engine's errors become the assertion message, so a failed connect shows why.
		/// </summary>
		void Connect () => Assert.True (SayHello (host.Address, host.User).Execute (), string.Join ("\n", engine.Errors));

		/// <summary>
		/// SayGoodbye ends the session and is given obj/&lt;session&gt;/signature, the same file
		/// VerifyBuildSignature checks.
		/// </summary>
		void Disconnect () => Assert.True (new SayGoodbye { BuildEngine = engine, SessionId = sessionId, SignatureFile = Path.Combine ("obj", sessionId, "signature") }.Execute ());

		// The example built through MSBuild as the README builds it; a build that has not ended in 3 minutes is ended and fails the test.
		static (int exitCode, string output) BuildExample (string properties = "")
		{
			var info = new ProcessStartInfo ("dotnet", "msbuild Example.proj -nodeReuse:false -v:d " + properties) {
				WorkingDirectory = Path.Combine (MacHost.RepositoryPath, "examples"),
				RedirectStandardOutput = true,
			};
			info.Environment["MSBUILDSINGLELOADCONTEXT"] = "1";
			using var msbuild = Process.Start (info);
			// Output is read asynchronously before waiting, otherwise a full stdout pipe could
			// block msbuild and the wait would run out.
			var output = msbuild.StandardOutput.ReadToEndAsync ();
			var ended = msbuild.WaitForExit (180000);
			if (!ended)
				msbuild.Kill (true);
			Assert.True (ended, "The build did not end.");
			return (msbuild.ExitCode, output.Result);
		}

		[Fact]
		public void ExampleBuild_RunsTheTasksThroughMSBuild ()
		{
			string Build ()
			{
				var (exitCode, output) = BuildExample ();
				Assert.True (exitCode == 0, output);
				return output;
			}

			// Only the second build's log is checked: by then the signature left by the first must
			// be valid and the runner copies just one file.
			Build ();
			var second = Build ();

			Assert.Contains ("Build signature valid: True", second);
			Assert.Contains ("TaskRunner: copying files: 1.", second);
			Assert.Contains ("Counted on the build host: files/three.txt: 3 lines; files/two.txt: 2 lines; obj/stamp.txt: 1 lines", second);
			Assert.Contains ("Report brought back from the build host: files/three.txt: 3 lines", second);
		}

		[Fact]
		public void ExampleBuild_EndsWithSayHellosErrorWhenItCannotSignIn ()
		{
			var (exitCode, output) = BuildExample ("-p:ServerPassword=wrong");

			Assert.NotEqual (0, exitCode);
			Assert.Contains ("error : Unable to connect to the Mac build host '127.0.0.1' as user 'xmabuild'.", output);
		}

		[Fact]
		public void SayHello_RefusesANetworkShareProjectFolder ()
		{
			// A UNC path as the project folder makes Execute return false with exactly one error.
			Assert.False (SayHello (host.Address, host.User, projectDirectory: @"\\server\share\App").Execute ());

			Assert.Single (engine.Errors);
		}

		[Fact]
		public void SayHello_WithoutServerData_WarnsOnlyWhenItMayBuildLocally ()
		{
			// With no address or user, ContinueOnDisconnected true succeeds with warnings only,
			// while false fails; Single still holds because the engine is shared and the first
			// call logged no error.
			Assert.True (SayHello (continueOnDisconnected: true).Execute ());
			Assert.Empty (engine.Errors);
			Assert.NotEmpty (engine.Warnings);

			Assert.False (SayHello ().Execute ());
			Assert.Single (engine.Errors);
		}

		[Fact]
		public void SayHello_FailsOnAnUnreachableHost ()
		{
			// A free port where nothing listens, so SSH cannot connect and IsBuildServerAvailable
			// stays false.
			var task = SayHello (host.Address, host.User, port: Mosquitto.FreePort ());

			Assert.False (task.Execute ());

			Assert.False (task.IsBuildServerAvailable);
			Assert.Single (engine.Errors);
		}

		[Fact]
		public void TaskRunner_ReplaysTheRemoteLogAndFailsOnARemoteError ()
		{
			Connect ();
			// The input file is named after the session, so tests sharing the inputs folder don't
			// touch each other's files.
			var file = Path.Combine ("inputs", sessionId + ".txt");
			Directory.CreateDirectory ("inputs");
			File.WriteAllLines (file, new[] { "a", "b" });
			try {
				var count = new CountLines { BuildEngine = engine, SessionId = sessionId, Files = new ITaskItem[] { new TaskItem (file) } };
				Assert.True (count.Execute (), string.Join ("\n", engine.Errors));
				Assert.Equal ($"{file}: 2 lines", count.Summary);
				// Lines logged on the build host are replayed into the local engine as messages
				// prefixed "On the build host, ".
				Assert.Contains ($"On the build host, {file}: 2 lines", engine.Messages);

				var missing = new CountLines { BuildEngine = engine, SessionId = sessionId, Files = new ITaskItem[] { new TaskItem ("inputs/missing.txt") } };
				Assert.False (missing.Execute ());
				// The first run logged no error, so the missing file's remote error must be the
				// only one.
				Assert.Equal ("inputs/missing.txt is not on the build host", Assert.Single (engine.Errors));
			} finally {
				Disconnect ();
			}
		}

		[Fact]
		public void VerifyBuildSignature_FailsOnAMismatchOrAMissingSignature ()
		{
			var directory = Path.Combine ("obj", sessionId);
			VerifyBuildSignature Verify () => new VerifyBuildSignature { BuildEngine = engine, SessionId = sessionId, SignatureDirectory = directory };
			Connect ();

			// Right after the first connect no local signature exists: Execute still succeeds but
			// IsValidSignature is false; after Disconnect has written the file a reconnect matches
			// it, and overwriting its content makes it mismatch.
			var missing = Verify ();
			Assert.True (missing.Execute ());
			Assert.False (missing.IsValidSignature);

			Disconnect ();
			Connect ();
			var same = Verify ();
			Assert.True (same.Execute ());
			Assert.True (same.IsValidSignature);

			File.WriteAllText (Path.Combine (directory, "signature"), "another build");
			var mismatch = Verify ();
			Assert.True (mismatch.Execute ());
			Assert.False (mismatch.IsValidSignature);
			Disconnect ();
		}

		[Fact]
		public async Task Cancel_DisconnectsTheBuildAndKeepsItFromReconnecting ()
		{
			var hello = SayHello (host.Address, host.User);
			Assert.True (hello.Execute ());

			// Cancelling after a successful connect must leave the session's connection, looked up
			// by session id, cancelled and disconnected.
			hello.Cancel ();

			var connection = await BuildConnection.GetAsync (sessionId, engine);
			Assert.True (connection.IsCancelled);
			Assert.False (connection.IsConnected);
		}
	}
}
