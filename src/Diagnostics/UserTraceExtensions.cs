namespace Xamarin.Messaging.Diagnostics
{
	using System;

	/// <summary>
	/// Extension methods for <see cref="ITracer"/> to output user-visible traces.
	/// </summary>
	public static class UserTraceExtensions
	{
		/// <summary>
		/// Prefix string to mark user visible tracing messages.
		/// </summary>
		public const string MessagePrefix = "!";

		/// <summary>
		/// Writes the diagnostic error message.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="message">The diagnostic error message.</param>
		public static void UserError (this ITracer tracer, object message)
		{
			// Each User method writes twice: an unprefixed entry first, then a "!" copy marking it
			// user-visible.
			tracer.Error (message);
			// The explicit empty array selects the format overload for the prefixed copy.
			tracer.Error (MessagePrefix + message, Array.Empty<object> ());
		}

		/// <summary>
		///  Writes a formatted diagnostic error message.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="format">Message format parameter (e.g. "My error with {0}")</param>
		/// <param name="args">Indexed arguments for the format. Usage "MyError({A}, {B}"</param>
		public static void UserError (this ITracer tracer, string format, params object [] args)
		{
			// Both writes share the same args, and the prefix only shifts the format text.
			tracer.Error (format, args);
			tracer.Error (MessagePrefix + format, args);
		}

		/// <summary>
		///  Writes the diagnostic error message and a correlated exception.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="exception">Exception associated to result.</param>
		/// <param name="message">Message to associate with error</param>
		public static void UserError (this ITracer tracer, Exception exception, object message)
		{
			// The exception is attached only to the unprefixed entry.
			tracer.Error (exception, message);
			// The user-visible copy carries the message text without the exception.
			tracer.Error (MessagePrefix + message, Array.Empty<object> ());
		}

		/// <summary>
		///  Writes a formatted diagnostic error message, including a correlated exception.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="exception">Exception associated to result.</param>
		/// <param name="format">Message format parameter (e.g. "My error with {0}")</param>
		/// <param name="args">Indexed arguments for the format. Usage "MyError({A}, {B}"</param>
		public static void UserError (this ITracer tracer, Exception exception, string format, params object [] args)
		{
			// The exception goes with the first write only, and the "!" copy is formatted from the
			// same args.
			tracer.Error (exception, format, args);
			tracer.Error (MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes a diagnostic warning message.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="message">Message object related to the warning.</param>
		public static void UserWarn (this ITracer tracer, object message)
		{
			// Same two-step pattern as UserError, at warning level.
			tracer.Warn (message);
			tracer.Warn (MessagePrefix + message, Array.Empty<object> ());
		}

		/// <summary>
		/// Writes a formatted diagnostic warning message.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="format">Message format parameter (e.g. "My error with {0}")</param>
		/// <param name="args">Indexed arguments for the format. Usage "MyError({A}, {B}"</param>
		public static void UserWarn (this ITracer tracer, string format, params object [] args)
		{
			// The unprefixed warning always comes first.
			tracer.Warn (format, args);
			tracer.Warn (MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes a formatted diagnostic warning message.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="isUserVisible">if set to <c>true</c> [is user visible].</param>
		/// <param name="format">Message format parameter (e.g. "My error with {0}")</param>
		/// <param name="args">Indexed arguments for the format. Usage "MyError({A}, {B}"</param>
		public static void UserWarnConditional (this ITracer tracer, bool isUserVisible, string format,
			params object [] args)
		{
			// The unprefixed warning is always written.
			tracer.Warn (format, args);
			// When false, only the log entry exists and nothing is marked user-visible.
			if (isUserVisible)
				tracer.Warn (MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes the diagnostic warning message and a correlated exception which describes the warning.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="exception">Exception associated to result.</param>
		/// <param name="message">Message to associate with warning</param>
		public static void UserWarn (this ITracer tracer, Exception exception, object message)
		{
			// The exception is kept only on the unprefixed warning.
			tracer.Warn (exception, message);
			tracer.Warn (MessagePrefix + message, Array.Empty<object> ());
		}

		/// <summary>
		///  Writes the diagnostic warning message and a correlated exception which describes the warning.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="isUserVisible">if set to <c>true</c> [is user visble].</param>
		/// <param name="exception">Exception associated to result.</param>
		/// <param name="message">Message to associate with warning.</param>
		public static void UserWarnConditional (this ITracer tracer, bool isUserVisible, Exception exception,
			object message)
		{
			// Always logged with the exception, whatever isUserVisible is.
			tracer.Warn (exception, message);
			// The user-visible copy omits the exception.
			if (isUserVisible)
				tracer.Warn (MessagePrefix + message, Array.Empty<object> ());
		}

		/// <summary>
		///  Writes a formatted diagnostic warning message, including a correlated exception.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="exception">Exception associated to result.</param>
		/// <param name="format">Message format parameter (e.g. "My error with {0}")</param>
		/// <param name="args">Indexed arguments for the format. Usage "MyError({A}, {B}"</param>
		public static void UserWarn (this ITracer tracer, Exception exception, string format, params object [] args)
		{
			// The exception is attached to the first write; the prefixed copy repeats only the
			// formatted text.
			tracer.Warn (exception, format, args);
			tracer.Warn (MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes a diagnostic informational message.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="message">Informational message to display.</param>
		public static void UserInfo (this ITracer tracer, object message)
		{
			// The informational message is logged plainly, then repeated with the "!" prefix.
			tracer.Info (message);
			tracer.Info (MessagePrefix + message, Array.Empty<object> ());
		}

		/// <summary>
		/// Writes a formatted diagnostic informational message.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="format">Message format parameter (e.g. "My error with {0}")</param>
		/// <param name="args">Indexed arguments for the format. Usage "MyError({A}, {B}"</param>
		public static void UserInfo (this ITracer tracer, string format, params object [] args)
		{
			// Format and args pass unchanged to both writes.
			tracer.Info (format, args);
			tracer.Info (MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes the diagnostic informational message and a correlated exception.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="exception">Exception associated to result.</param>
		/// <param name="message">Message to associate with informational message</param>
		public static void UserInfo (this ITracer tracer, Exception exception, object message)
		{
			// The exception is recorded only on the unprefixed informational entry.
			tracer.Info (exception, message);
			tracer.Info (MessagePrefix + message, Array.Empty<object> ());
		}

		/// <summary>
		/// Writes a formatted diagnostic informational message, including a correlated exception.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="exception">Exception associated to result.</param>
		/// <param name="format">Message format parameter (e.g. "My error with {0}")</param>
		/// <param name="args">Indexed arguments for the format. Usage "MyError({A}, {B}"</param>
		public static void UserInfo (this ITracer tracer, Exception exception, string format, params object [] args)
		{
			// The exception goes with the first write, and the prefixed copy uses the same format
			// and args.
			tracer.Info (exception, format, args);
			tracer.Info (MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes a diagnostic verbose message.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="message">Informational message to display.</param>
		public static void UserVerbose (this ITracer tracer, object message)
		{
			// Verbose level follows the same plain-then-prefixed order.
			tracer.Verbose (message);
			tracer.Verbose (MessagePrefix + message, Array.Empty<object> ());
		}

		/// <summary>
		/// Writes a formatted diagnostic verbose message.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="format">Message format parameter (e.g. "My error with {0}")</param>
		/// <param name="args">Indexed arguments for the format. Usage "MyError({A}, {B}"</param>
		public static void UserVerbose (this ITracer tracer, string format, params object [] args)
		{
			// Both verbose writes use identical args.
			tracer.Verbose (format, args);
			tracer.Verbose (MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes the diagnostic verbose message and a correlated exception.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="exception">Exception associated to result.</param>
		/// <param name="message">Message to associate with verbose message</param>
		public static void UserVerbose (this ITracer tracer, Exception exception, object message)
		{
			// Only the first verbose entry carries the exception.
			tracer.Verbose (exception, message);
			tracer.Verbose (MessagePrefix + message, Array.Empty<object> ());
		}

		/// <summary>
		/// Writes a formatted diagnostic verbose message, including a correlated exception.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="exception">Exception associated to result.</param>
		/// <param name="format">Message format parameter (e.g. "My error with {0}")</param>
		/// <param name="args">Indexed arguments for the format. Usage "MyError({A}, {B}"</param>
		public static void UserVerbose (this ITracer tracer, Exception exception, string format, params object [] args)
		{
			// The exception is attached once, and the "!" copy repeats the formatted message.
			tracer.Verbose (exception, format, args);
			tracer.Verbose (MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes a diagnostic critical message.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="message">Message to display.</param>
		public static void UserCritical (this ITracer tracer, object message)
		{
			// Critical level also writes plain first, then the "!" copy.
			tracer.Critical (message);
			tracer.Critical (MessagePrefix + message, Array.Empty<object> ());
		}

		/// <summary>
		/// Writes a formatted diagnostic critical message.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="format">Message format parameter (e.g. "My error with {0}")</param>
		/// <param name="args">Indexed arguments for the format. Usage "MyError({A}, {B}"</param>
		public static void UserCritical (this ITracer tracer, string format, params object [] args)
		{
			// The same args feed both critical writes.
			tracer.Critical (format, args);
			tracer.Critical (MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes the diagnostic critical message and a correlated exception.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="exception">Exception associated to result.</param>
		/// <param name="message">Message to associate with critical message</param>
		public static void UserCritical (this ITracer tracer, Exception exception, object message)
		{
			// The exception stays with the unprefixed critical entry.
			tracer.Critical (exception, message);
			tracer.Critical (MessagePrefix + message, Array.Empty<object> ());
		}

		/// <summary>
		/// Writes a formatted diagnostic critical message, including a correlated exception.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="exception">Exception associated to result.</param>
		/// <param name="format">Message format parameter (e.g. "My error with {0}")</param>
		/// <param name="args">Indexed arguments for the format. Usage "MyError({A}, {B}"</param>
		public static void UserCritical (this ITracer tracer, Exception exception, string format,
			params object [] args)
		{
			// The exception is attached once, to the first write.
			tracer.Critical (exception, format, args);
			tracer.Critical (MessagePrefix + format, args);
		}

		/// <summary>
		/// Explicitly begins a new activity without starting a stopwatch.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="format">Message format parameter (e.g. "My error with {0}")</param>
		/// <param name="args">Indexed arguments for the format. Usage "MyError({A}, {B}"</param>
		public static IDisposable StartUserActivity (this ITracer tracer, string format, params object [] args)
		{
			// Unlike the other methods, only the prefixed entry is written, and the activity uses
			// the unprefixed name.
			tracer.Info(MessagePrefix + format, args);
			return tracer.StartActivity (format, args);
		}

		/// <summary>
		/// Explicitly begins a new activity without starting a stopwatch.
		/// </summary>
		/// <param name="tracer"><see cref="ITracer"/> for classes that handle tracing</param>
		/// <param name="displayName">A string describing the activity</param>
		public static IDisposable StartUserActivity (this ITracer tracer, string displayName)
		{
			// Writes only the "!" line, then starts the activity under the plain display name.
			tracer.Info(MessagePrefix + displayName);
			return tracer.StartActivity (displayName);
		}
	}
}
