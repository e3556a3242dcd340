/*
 * Prepares tracing: Setup fixes the process name, id and timestamp used in log file names, ensures
 * the logs folder exists, optionally prunes old logs, adds a file listener and then applies the
 * collected listeners and levels to each registered trace source through Tracer.Configuration.
 * Sources and listeners are only collected until Setup runs, so AddTraceSource and
 * AddTraceListener calls must come before Setup to take effect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Xamarin.Messaging.Client
{
	public class TracingConfigurator
	{
		private static readonly string traceLogFileNameTemplate = "{0}.{1}.{2}";
		private string dateTime;
		private bool developerMode;

		private string processId;
		private string processName;
		private readonly IDictionary<string, SourceLevels> traceLevels =
			new Dictionary<string, SourceLevels>();

		private readonly IDictionary<string, IList<TraceListener>> traceListeners =
			new Dictionary<string, IList<TraceListener>>();

		private readonly IList<TraceListener> sharedTraceListeners =
			new List<TraceListener>();

		private readonly IList<string> traceSources = new List<string>();

		internal void Setup(string name, string processId, string dateTime, bool developerMode = false, bool deleteOldLogFiles = false)
		{
			processName = name;
			// An empty id or timestamp falls back to the current process id and local time, so
			// those parts of the log name are set after Setup.
			this.processId = string.IsNullOrEmpty(processId) ? Process.GetCurrentProcess().Id.ToString() : processId;
			this.dateTime = string.IsNullOrEmpty(dateTime) ? DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") : dateTime;
			this.developerMode = developerMode;
			var logsPath = MessagingContext.GetXmaLogsPath();

			// Delete logs folder if existing file is found.
			if (File.Exists(logsPath))
				File.Delete(logsPath);

			// Create logs folder, it was not already created.
			if (!Directory.Exists(logsPath))
				Directory.CreateDirectory(logsPath);

			// Delete all log files that are old
			if (deleteOldLogFiles)
				DeleteOldLogFiles(logsPath);

			// The file listener goes through AddTraceListener, so it is dropped if a listener of
			// the same type name is already registered.
			var listener = new CustomTextWriterTraceListener(GetLogFilePath()) {
				TraceOutputOptions = TraceOptions.DateTime,
			};

			AddTraceListener(listener);

			ConfigureTraceSources();
		}

		public void AddTraceListeners(IEnumerable<TraceListener> listeners)
		{
			foreach (var listener in listeners)
				AddTraceListener(listener);
		}

		public void AddTraceListener(TraceListener listener)
		{
			// Duplicates are matched by type name only, so a second listener of a registered type
			// is ignored even if it writes elsewhere.
			if (sharedTraceListeners.Any(l => l.GetType().Name == listener.GetType().Name))
				return;

			sharedTraceListeners.Add(listener);
		}

		public void AddTraceSource(string sourceName, SourceLevels defaultLevel = SourceLevels.Information, params TraceListener[] listeners)
		{
			if (traceSources.Contains(sourceName))
				return;

			traceSources.Add(sourceName);

			// The level is fixed when the source is added, using developerMode as it stands then;
			// before Setup it is still false.
			var traceLevel = developerMode ? SourceLevels.All : defaultLevel;

			traceLevels.Add(sourceName, traceLevel);

			if (listeners.Any())
				traceListeners.Add(sourceName, listeners);
		}

		public string GetLogFileNameWithoutExtension() => GetLogFileNameWithoutExtension(processName);

		public string GetLogFileNameWithoutExtension(string name)
		{
			if (string.IsNullOrEmpty(name) ||
				string.IsNullOrEmpty(dateTime) ||
				string.IsNullOrEmpty(processId))
				return null;

			// Names follow dateTime.processId.name in the logs folder, e.g. id 1234 and name Agent
			// give "<dateTime>.1234.Agent"; null is returned while any part is missing.
			return Path.Combine(
				MessagingContext.GetXmaLogsPath(),
				string.Format(traceLogFileNameTemplate, dateTime, processId, name));
		}

		private void ConfigureTraceSources()
		{
			foreach (var traceSourceName in traceSources)
			{
				if (traceListeners.TryGetValue(
					traceSourceName,
					out var listeners))
				{
					foreach (var listener in listeners)
						Tracer.Configuration.AddListener(
							traceSourceName,
							listener);
				}

				foreach (var listener in sharedTraceListeners)
					Tracer.Configuration.AddListener(
						traceSourceName,
						listener);

				if (traceLevels.TryGetValue(
						traceSourceName,
						out var level))
					Tracer.Configuration.SetTracingLevel(
						traceSourceName,
						level);
			}
		}

		private string GetLogFilePath() => $"{GetLogFileNameWithoutExtension(processName)}.log";

		internal class TraceTraceListener : TraceListener
		{
			public override void Write(string message)
			{
				Trace.Write(message);
			}

			public override void WriteLine(string message)
			{
				Trace.WriteLine(message);
			}
		}

		internal class CustomTextWriterTraceListener : TextWriterTraceListener
		{
			public CustomTextWriterTraceListener(string file) : base(file) { }

			public override void WriteLine(string message)
			{
				// Each line gets a UTC timestamp appended and is flushed at once, so the file is
				// up to date after every line.
				base.WriteLine(message + ": " + DateTime.UtcNow.ToString("MM/dd/yyyy HH:mm:ssZ"));
				Flush();
			}
		}


		private static void DeleteOldLogFiles(string path)
		{
			var files = Directory.EnumerateFiles(path);
			foreach (var file in files) {

				var lastModified = new System.IO.FileInfo(file).LastWriteTimeUtc;
				// Only files directly in the logs folder with a last write more than 14 days ago
				// are removed, and a file that can't be deleted is skipped.
				if ((DateTime.UtcNow - lastModified).TotalDays > 14) {
					try {
						File.Delete(file);
					} catch {
						// We don't care about any exceptions here
					}
				}
			}

		}
	}
}
