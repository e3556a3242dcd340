/*
 * Drops trace events whose message or format string starts with the user trace prefix and forwards
 * everything else to the wrapped listener.
 */
using System;
using System.Diagnostics;
using Xamarin.Messaging.Diagnostics;

namespace Xamarin.Messaging.Client
{
    public class SystemTraceListener : DecoratingTraceListener
    {
        public SystemTraceListener(TraceListener innerListener):base(innerListener)
        {
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, 
                                        int id, string format, params object[] args)
        {
            if (ShouldTrace(format))
                InnerListener.TraceEvent(eventCache, source, eventType, id, format, args);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, 
                                        int id, string message)
        {
            if (ShouldTrace(message))
                InnerListener.TraceEvent(eventCache, source, eventType, id, message);
        }

        /// <summary>
        /// Only the two TraceEvent overloads with text are filtered; TraceData, Write, WriteLine
        /// and the rest pass through the base class unchanged.
        /// </summary>
        private bool ShouldTrace(string message)
        {
            return !message.StartsWith(UserTraceExtensions.MessagePrefix);
        }
    }
}
