/*
 * Checks that Tracer's SystemError writes the message, formatted with any arguments, followed on
 * the next line by the exception's type and message, through a listener added to a named source.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xamarin.Messaging.Diagnostics;
using Xunit;

namespace Xamarin.Messaging.Tests
{
	public class TracingTests
	{
		[Fact]
		public void SystemTraces_CarryTheExceptionGiven ()
		{
			var log = new StringWriter ();
			Tracer.Configuration.AddListener ("Tests.System", new TextWriterTraceListener (log));
			// All levels are enabled so the error traces are not filtered out before they reach
			// the listener.
			Tracer.Configuration.SetTracingLevel ("Tests.System", SourceLevels.All);
			var tracer = Tracer.Get ("Tests.System");

			tracer.SystemError (new InvalidOperationException ("first cause"), "failed");
			// The format string is filled with its argument, giving "failed again" in the log.
			tracer.SystemError (new InvalidOperationException ("second cause"), "failed {0}", "again");

			Assert.Contains ("$failed" + Environment.NewLine + "System.InvalidOperationException: first cause", log.ToString ());
			Assert.Contains ("$failed again" + Environment.NewLine + "System.InvalidOperationException: second cause", log.ToString ());
		}
	}
}
