using Xamarin.Messaging.Properties;

namespace System
{
	/// <summary>
	/// <see cref="IProgress{T}"/> extensions.
	/// </summary>
	public static class IProgressExtensions
	{
		/// <summary>
		/// Helper that combines is also logging to trace
		/// </summary>
		/// <returns>The error.</returns>
		/// <param name="progress">Progress.</param>
		/// <param name="ex">Ex.</param>
		/// <param name="value">Value.</param>
		/// <param name="args">Arguments.</param>
		public static void ReportError(this IProgress<string> progress, Exception ex, string value, params object[] args)
		{
			// The exception goes only to the tracer. The progress receiver gets just the formatted
			// message.
			tracer.Error(ex, value, args);
			progress.Report(value, args);
		}

		/// <summary>
		/// Helper overload.
		/// </summary>
		/// <param name="progress">Progress.</param>
		/// <param name="value">Value.</param>
		/// <param name="args">Arguments.</param>
		public static void Report(this IProgress<string> progress, string value, params object[] args)
		{
			// value is always treated as a format string, even with no args. Literal braces must
			// be written as {{ }}, or a FormatException is thrown.
			progress.Report(string.Format(value, args));
		}

		static readonly ITracer tracer = Tracer.Get(nameof(IProgressExtensions));
	}
}
