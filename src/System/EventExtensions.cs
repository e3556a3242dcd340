using System.Runtime.ExceptionServices;

namespace System 
{
	// Extension methods for EventHandler and EventHandler<T>
	public static class EventExtensions
	{
		static readonly ITracer 
			tracer = Tracer.Get(typeof(EventExtensions));
		
		// Safely invokes an EventHandler, catching exceptions, optionally throwing them
		public static void InvokeSafely (this EventHandler handler, object sender, EventArgs e,
			string errorLogMessage = null, bool handleError = false)
		{
			// Calling either method on a null handler throws NullReferenceException at
			// GetInvocationList before any delegate runs.
			ExceptionDispatchInfo lastException = null;

			// It's possible that any given handler may be null by the time it is invoked
			foreach (EventHandler del in handler.GetInvocationList())
			{
				try 
				{
					if (del != null)
						del.Invoke (sender, e);
				} 
				catch (Exception ex) 
				{
					tracer.Error (ex, errorLogMessage ?? ex.Message);
					lastException = ExceptionDispatchInfo.Capture (ex);
				}
			}

			// Every delegate has run by now. Only the last failure is rethrown, with its original
			// stack trace, and earlier ones are only logged. With handleError set, none are
			// rethrown.
			if (!handleError && lastException != null)
				lastException.Throw();
		}
		
		// Safely invokes an EventHandler<T>, catching exceptions, optionally throwing them
		public static void InvokeSafely<T> (this EventHandler<T> handler, object sender,
			T e, string errorLogMessage = null, bool handleError = false)
		{
			ExceptionDispatchInfo lastException = null;
			
			foreach (EventHandler<T> del in handler.GetInvocationList()) 
			{
				try
				{
					if (del != null)
						del.Invoke (sender, e);
				}
				catch (Exception ex) 
				{
					tracer.Error (ex, errorLogMessage ?? ex.Message);
					lastException = ExceptionDispatchInfo.Capture (ex);
				}
			}

			if (!handleError && lastException != null)
				lastException.Throw();
		}
	}
}
