/*
 * Marks tracer messages as system messages by putting the "$" prefix in front of the text. Each
 * Error, Warn and Info overload forwards to the matching ITracer method with the prefix added, and
 * IsSystemMessage later picks such messages out by that same prefix. StartSystemActivity first
 * logs a prefixed info message and then starts an activity with the unprefixed text.
 */
using System;

namespace Xamarin.Messaging.Diagnostics
{
	public static class SystemTraceExtensions
	{
		internal const string MessagePrefix = "$";

		public static bool IsSystemMessage (string message)
		{
			// A null or empty message yields false rather than throwing.
			return (!string.IsNullOrEmpty (message)) && message.StartsWith (MessagePrefix);
		}

		public static void SystemError (this ITracer tracer, object message)
		{
			// The object is joined to the prefix by string concatenation, so a null message logs
			// just "$".
			tracer.Error (MessagePrefix + message);
		}

		public static void SystemError(this ITracer tracer, string format, params object[] args)
		{
			// The prefix becomes part of the format string. It adds no braces, so the placeholders
			// still line up with args, which the tracer formats.
			tracer.Error(MessagePrefix + format, args);
		}

		public static void SystemError (this ITracer tracer, Exception exception, object message)
		{
			tracer.Error (exception, MessagePrefix + message);
		}

		public static void SystemError(this ITracer tracer, Exception exception, string format, params object[] args)
		{
			tracer.Error(exception, MessagePrefix + format,args);
		}

		public static void SystemWarn (this ITracer tracer, object message)
		{
			tracer.Warn (MessagePrefix + message);
		}

		public static void SystemWarn(this ITracer tracer, string format, params object[] args)
		{
			tracer.Warn(MessagePrefix + format, args);
		}

		public static void SystemWarn (this ITracer tracer, Exception exception, object message)
		{
			tracer.Warn (exception, MessagePrefix + message);
		}

		public static void SystemWarn(this ITracer tracer, Exception exception, string format, params object[] args)
		{
			tracer.Warn(exception, MessagePrefix + format, args);
		}

		public static void SystemInfo (this ITracer tracer, object message)
		{
			tracer.Info (MessagePrefix + message);

		}

		public static void SystemInfo(this ITracer tracer, string format, params object[] args)
		{
			tracer.Info(MessagePrefix + format, args);
		}

		public static void SystemInfo (this ITracer tracer, Exception exception, object message)
		{
			tracer.Info (exception, MessagePrefix + message);
		}

		public static void SystemInfo(this ITracer tracer, Exception exception, string format, params object[] args)
		{
			tracer.Info(exception, MessagePrefix + format, args);
		}

		public static IDisposable StartSystemActivity (this ITracer tracer, string format, params object[] args)
		{
			// The info line carries the system prefix, but the activity started next gets the
			// plain format and args, so only the log entry is marked.
			tracer.SystemInfo(format, args);
			return tracer.StartActivity(format, args);
		}

		public static IDisposable StartSystemActivity(this ITracer tracer, string displayName)
		{
			tracer.SystemInfo(displayName);
			return tracer.StartActivity(displayName);
		}
	}
}
