// Stand-in for the "Tracer" library (System.Diagnostics.ITracer, Tracer, Tracer.Configuration and the
// tracing extension methods), which no registry serves. Written from its callers in src/: a tracer
// writes through the TraceSource of each dotted prefix of its name ("A.B.C", "A.B", "A"), so that the
// sources, levels and listeners that TracingConfigurator sets on a namespace take effect.
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;

namespace System.Diagnostics
{
	public interface ITracer
	{
		void Trace (TraceEventType type, Exception exception, string format, params object[] args);
	}

	public static class Tracer
	{
		static readonly ConcurrentDictionary<string, TraceSource> sources = new ConcurrentDictionary<string, TraceSource> ();

		public static ITracer Get<T> () => Get (typeof (T));

		public static ITracer Get (Type type) => Get (type.FullName);

		public static ITracer Get (string name) => new SourceTracer (name);

		public static TracerConfiguration Configuration { get; } = new TracerConfiguration ();

		internal static TraceSource GetSource (string name) =>
			sources.GetOrAdd (name, n => new TraceSource (n, SourceLevels.Off));

		public class TracerConfiguration
		{
			public void AddListener (string sourceName, TraceListener listener)
			{
				var source = GetSource (sourceName);
				if (!source.Listeners.Contains (listener))
					source.Listeners.Add (listener);
			}

			public void SetTracingLevel (string sourceName, SourceLevels level) =>
				GetSource (sourceName).Switch.Level = level;
		}

		class SourceTracer : ITracer
		{
			readonly TraceSource[] sources;

			public SourceTracer (string name)
			{
				var parts = name.Split ('.');
				sources = Enumerable.Range (1, parts.Length)
					.Select (count => GetSource (string.Join (".", parts, 0, count)))
					.Reverse ()
					.ToArray ();
			}

			public void Trace (TraceEventType type, Exception exception, string format, params object[] args)
			{
				foreach (var source in sources.Where (s => s.Switch.ShouldTrace (type))) {
					var message = args == null || args.Length == 0 ? format : string.Format (CultureInfo.CurrentCulture, format, args);
					if (exception != null)
						message += Environment.NewLine + exception;

					source.TraceEvent (type, 0, message);
					source.Flush ();
				}
			}
		}
	}

	public static class TracerExtensions
	{
		public static void Verbose (this ITracer tracer, object message) => tracer.Trace (TraceEventType.Verbose, null, "{0}", message);
		public static void Verbose (this ITracer tracer, string format, params object[] args) => tracer.Trace (TraceEventType.Verbose, null, format, args);
		public static void Verbose (this ITracer tracer, Exception exception, object message) => tracer.Trace (TraceEventType.Verbose, exception, "{0}", message);
		public static void Verbose (this ITracer tracer, Exception exception, string format, params object[] args) => tracer.Trace (TraceEventType.Verbose, exception, format, args);

		public static void Info (this ITracer tracer, object message) => tracer.Trace (TraceEventType.Information, null, "{0}", message);
		public static void Info (this ITracer tracer, string format, params object[] args) => tracer.Trace (TraceEventType.Information, null, format, args);
		public static void Info (this ITracer tracer, Exception exception, object message) => tracer.Trace (TraceEventType.Information, exception, "{0}", message);
		public static void Info (this ITracer tracer, Exception exception, string format, params object[] args) => tracer.Trace (TraceEventType.Information, exception, format, args);

		public static void Warn (this ITracer tracer, object message) => tracer.Trace (TraceEventType.Warning, null, "{0}", message);
		public static void Warn (this ITracer tracer, string format, params object[] args) => tracer.Trace (TraceEventType.Warning, null, format, args);
		public static void Warn (this ITracer tracer, Exception exception, object message) => tracer.Trace (TraceEventType.Warning, exception, "{0}", message);
		public static void Warn (this ITracer tracer, Exception exception, string format, params object[] args) => tracer.Trace (TraceEventType.Warning, exception, format, args);

		public static void Error (this ITracer tracer, object message) => tracer.Trace (TraceEventType.Error, null, "{0}", message);
		public static void Error (this ITracer tracer, string format, params object[] args) => tracer.Trace (TraceEventType.Error, null, format, args);
		public static void Error (this ITracer tracer, Exception exception, object message) => tracer.Trace (TraceEventType.Error, exception, "{0}", message);
		public static void Error (this ITracer tracer, Exception exception, string format, params object[] args) => tracer.Trace (TraceEventType.Error, exception, format, args);

		public static void Critical (this ITracer tracer, object message) => tracer.Trace (TraceEventType.Critical, null, "{0}", message);
		public static void Critical (this ITracer tracer, string format, params object[] args) => tracer.Trace (TraceEventType.Critical, null, format, args);
		public static void Critical (this ITracer tracer, Exception exception, object message) => tracer.Trace (TraceEventType.Critical, exception, "{0}", message);
		public static void Critical (this ITracer tracer, Exception exception, string format, params object[] args) => tracer.Trace (TraceEventType.Critical, exception, format, args);

		public static IDisposable StartActivity (this ITracer tracer, string format, params object[] args)
		{
			tracer.Trace (TraceEventType.Start, null, format, args);
			return new Activity (() => tracer.Trace (TraceEventType.Stop, null, format, args));
		}

		class Activity : IDisposable
		{
			Action stop;

			public Activity (Action stop) => this.stop = stop;

			public void Dispose ()
			{
				stop?.Invoke ();
				stop = null;
			}
		}
	}
}
