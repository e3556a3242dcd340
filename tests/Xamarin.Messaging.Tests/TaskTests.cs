/*
 * Unit tests for two MSBuild tasks, run against an in-memory TestBuildEngine whose logs the
 * assertions inspect. GenerateBuildSessionId must derive a stable id from the project path, clean
 * up the app name, and keep a session id that is already set. CopyLongPaths must copy into folders
 * that don't exist yet and must fail when sources and destinations differ in count.
 */
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xamarin.Messaging.Build.Client.Tasks;
using Xunit;

namespace Xamarin.Messaging.Tests
{
	public class TaskTests
	{
		/// <summary>
		/// xUnit makes a new instance per test, so each test sees only its own logged errors and
		/// messages.
		/// </summary>
		readonly TestBuildEngine engine = new TestBuildEngine ();

		GenerateBuildSessionId SessionIdTask (string projectPath, string projectName = "App", string sessionId = null) => new GenerateBuildSessionId {
			BuildEngine = engine,
			ProjectFullPath = projectPath,
			ProjectName = projectName,
			BuildSessionId = sessionId,
		};

		[Fact]
		public void GenerateBuildSessionId_MakesTheSessionFromTheProjectPath ()
		{
			// The name's spaces, hyphens and parentheses are expected to be dropped while letters,
			// digits and the dot stay, giving "MyApp1.0iOS".
			var task = SessionIdTask ("/projects/App/App.csproj", "My App-1.0 (iOS)");

			Assert.True (task.Execute ());

			Assert.Matches ("^[0-9A-Fa-f]{16,}$", task.BuildSessionId);
			Assert.Equal ("MyApp1.0iOS", task.BuildAppName);
			// Only the path varies between these tasks: the same path with another name must give
			// the same id, and another path a different one.
			var same = SessionIdTask ("/projects/App/App.csproj");
			var other = SessionIdTask ("/projects/Other/Other.csproj");
			same.Execute ();
			other.Execute ();
			Assert.Equal (task.BuildSessionId, same.BuildSessionId);
			Assert.NotEqual (task.BuildSessionId, other.BuildSessionId);
			Assert.Empty (engine.Errors);
		}

		[Fact]
		public void GenerateBuildSessionId_KeepsAGivenSession ()
		{
			var task = SessionIdTask ("/projects/App/App.csproj", sessionId: "given-session");

			Assert.True (task.Execute ());

			Assert.Equal ("given-session", task.BuildSessionId);
			Assert.Contains (engine.Messages, m => m.Contains ("given-session"));
		}

		[Fact]
		public void CopyLongPaths_CopiesIntoANewFolder ()
		{
			var dir = Directory.CreateTempSubdirectory ().FullName;
			var source = Path.Combine (dir, "a.txt");
			File.WriteAllText (source, "content");
			// Neither "new" nor "deeper" exists yet, so Execute must create them.
			var target = Path.Combine (dir, "new", "deeper", "a.txt");
			var task = new CopyLongPaths {
				BuildEngine = engine,
				SourceFiles = new ITaskItem[] { new TaskItem (source) },
				DestinationFiles = new ITaskItem[] { new TaskItem (target) },
			};

			Assert.True (task.Execute ());

			Assert.Equal ("content", File.ReadAllText (target));
			Assert.Equal (target, Assert.Single (task.CopiedFiles).ItemSpec);
		}

		[Theory]
		[InlineData (0)]
		[InlineData (2)]
		public void CopyLongPaths_FailsWithoutOneDestinationPerSource (int destinations)
		{
			var task = new CopyLongPaths {
				BuildEngine = engine,
				SourceFiles = new ITaskItem[] { new TaskItem ("a.txt") },
				DestinationFiles = new ITaskItem[destinations],
			};

			Assert.False (task.Execute ());

			Assert.Single (engine.Errors);
		}
	}
}
