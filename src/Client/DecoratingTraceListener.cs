/*
 * Wraps another TraceListener and forwards its tracing, writing, flushing and closing calls
 * unchanged. Subclasses can override single overloads to filter or change output while the rest
 * pass through. The inner listener is fixed at construction and exposed to subclasses through
 * InnerListener.
 */
using System;
using System.Diagnostics;

namespace Xamarin.Messaging.Client
{
    public class DecoratingTraceListener : TraceListener
    {
        /// <summary>
        /// Holds the last Name assigned through this wrapper.
        /// </summary>
        private string name;

        public DecoratingTraceListener(TraceListener innerListener)
        {
            InnerListener = innerListener;

            if (!String.IsNullOrEmpty(name))
                innerListener.Name = name;
        }

        /// <summary>
        /// Closing the wrapper closes the wrapped listener as well.
        /// </summary>
        public override void Close()
        {
            InnerListener.Close();
        }

        protected TraceListener InnerListener { get; private set; }

        /// <summary>
        /// Reports the inner listener's thread safety, so System.Diagnostics decides whether to
        /// lock around calls based on the wrapped listener.
        /// </summary>
        public override bool IsThreadSafe
        {
            get { return InnerListener.IsThreadSafe; }
        }

        /// <summary>
        /// Reading returns the inner listener's name; setting records the value and forwards it
        /// when an inner listener is present.
        /// </summary>
        public override string Name
        {
            get { return InnerListener.Name; }
            set
            {
                name = value;
                if (InnerListener != null)
                    InnerListener.Name = value;
            }
        }

        public override void TraceData(TraceEventCache eventCache, string source,
                                       TraceEventType eventType, int id, object data)
        {
            InnerListener.TraceData(eventCache, source, eventType, id, data);
        }

        /// <summary>
        /// The params array is passed on as one array, so the inner listener receives the same
        /// items.
        /// </summary>
        public override void TraceData(TraceEventCache eventCache, string source,
                                       TraceEventType eventType, int id, params object[] data)
        {
            InnerListener.TraceData(eventCache, source, eventType, id, data);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source,
                                        TraceEventType eventType, int id)
        {
            InnerListener.TraceEvent(eventCache, source, eventType, id);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source,
                                        TraceEventType eventType, int id, string format, params object[] args)
        {
            InnerListener.TraceEvent(eventCache, source, eventType, id, format, args);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source,
                                        TraceEventType eventType, int id, string message)
        {
            InnerListener.TraceEvent(eventCache, source, eventType, id, message);
        }

        public override void TraceTransfer(TraceEventCache eventCache, string source,
                                           int id, string message, Guid relatedActivityId)
        {
            InnerListener.TraceTransfer(eventCache, source, id, message, relatedActivityId);
        }

        public override void Flush()
        {
            InnerListener.Flush();
        }

        public override void Write(string message)
        {
            InnerListener.Write(message);
        }

        public override void WriteLine(string message)
        {
            InnerListener.WriteLine(message);
        }
    }
}
