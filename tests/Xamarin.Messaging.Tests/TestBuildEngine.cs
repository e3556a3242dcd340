/*
 * An in-memory IBuildEngine4 for task tests. Each logged error, warning or message is kept as its
 * text in a public list, and custom events go into Messages. Calls that would build other projects
 * report failure, and Yield and Reacquire do nothing. Registered task objects live in a dictionary
 * for the engine's lifetime.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.Build.Framework;

namespace Xamarin.Messaging.Tests
{
	/// <summary>
	/// The build engine that MSBuild hands to a task: it collects what the task logs.
	/// </summary>
	public class TestBuildEngine : IBuildEngine4
	{
		/// <summary>
		/// Entries are keyed by key only; the lifetime arguments are ignored.
		/// </summary>
		readonly Dictionary<object, object> taskObjects = new Dictionary<object, object> ();

		public List<string> Errors { get; } = new List<string> ();
		public List<string> Warnings { get; } = new List<string> ();
		public List<string> Messages { get; } = new List<string> ();

		/// <summary>
		/// False means a task's logged error is reported to the task as a plain failure.
		/// </summary>
		public bool ContinueOnError => false;
		public int LineNumberOfTaskNode => 0;
		public int ColumnNumberOfTaskNode => 0;
		public string ProjectFileOfTaskNode => "test.proj";
		public bool IsRunningMultipleNodes => false;

		public void LogErrorEvent (BuildErrorEventArgs e) => Errors.Add (e.Message);
		public void LogWarningEvent (BuildWarningEventArgs e) => Warnings.Add (e.Message);
		public void LogMessageEvent (BuildMessageEventArgs e) => Messages.Add (e.Message);
		/// <summary>
		/// Custom events share the Messages list, so tests that search messages also see them.
		/// </summary>
		public void LogCustomEvent (CustomBuildEventArgs e) => Messages.Add (e.Message);

		/// <summary>
		/// Building other projects always reports failure, and the parallel overload returns a
		/// failed result with no outputs.
		/// </summary>
		public bool BuildProjectFile (string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) => false;
		public bool BuildProjectFile (string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs, string toolsVersion) => false;
		public bool BuildProjectFilesInParallel (string[] projectFileNames, string[] targetNames, IDictionary[] globalProperties, IDictionary[] targetOutputsPerProject, string[] toolsVersion, bool useResultsCache, bool unloadProjectsOnCompletion) => false;
		public BuildEngineResult BuildProjectFilesInParallel (string[] projectFileNames, string[] targetNames, IDictionary[] globalProperties, IList<string>[] removeGlobalProperties, string[] toolsVersion, bool returnTargetOutputs) => new BuildEngineResult (false, null);
		public void Yield () { }
		public void Reacquire () { }

		/// <summary>
		/// Registering an existing key replaces the earlier object.
		/// </summary>
		public void RegisterTaskObject (object key, object obj, RegisteredTaskObjectLifetime lifetime, bool allowEarlyCollection) => taskObjects[key] = obj;
		/// <summary>
		/// An unknown key gives null, as it does for UnregisterTaskObject below.
		/// </summary>
		public object GetRegisteredTaskObject (object key, RegisteredTaskObjectLifetime lifetime) => taskObjects.TryGetValue (key, out var obj) ? obj : null;
		public object UnregisterTaskObject (object key, RegisteredTaskObjectLifetime lifetime)
		{
			taskObjects.Remove (key, out var obj);
			return obj;
		}
	}
}
