using System.Text;
using Xamarin.Messaging.Properties;

namespace System
{
	/// <summary>
	/// Messaging exception extensions
	/// </summary>
	public static class MessagingExceptionExtensions
	{
		/// <summary>
		/// Removes any na (N)on (A)ctionable messaging exceptions. Returns a native exception if
		/// any are present.
		/// </summary>
		/// <returns>The exception.</returns>
		/// <param name="ex">Ex.</param>
		public static Exception Normalize(this Exception ex)
		{
			if (ex == null)
				return null;

			var aggregate = ex as AggregateException;

			if (aggregate == null)
				return ex;

			// Flatten lifts nested aggregates into one list, so Aggregate(Aggregate(IOException))
			// normalizes to the IOException.
			aggregate = aggregate.Flatten();

			// A single inner exception is unwrapped recursively, while several stay grouped in the
			// aggregate.
			if (aggregate.InnerExceptions != null && aggregate.InnerExceptions.Count == 1)
				return aggregate.InnerExceptions[0].Normalize();

			return aggregate;
		}

		/// <summary>
		/// Determines whether the exception and its inner exceptions can be serialized.
		/// </summary>
		public static bool IsSerializable(this Exception ex) =>
			ex.GetType().IsSerializable && (ex.InnerException == null || ex.InnerException.IsSerializable());

		/// <summary>
		/// Returns a full exception message.
		/// </summary>
		/// <returns>The message.</returns>
		/// <param name="ex">Ex.</param>
		public static string FullMessage(this Exception ex)
		{
			var sb = new StringBuilder();
			return GetMessage(ex, sb);
		}

		static string GetMessage(Exception ex, StringBuilder messageBuilder)
		{
			// Writes one line per message, outermost first.
			messageBuilder.AppendLine(ex.Message);

			// Only InnerException is followed, so an aggregate's other inner exceptions are left
			// out.
			if (ex.InnerException != null)
				return GetMessage(ex.InnerException, messageBuilder);

			return messageBuilder.ToString();
		}
	}
}
