/*
 * Pings a messaging client over and over and raises ClientNotResponsive each time a ping fails.
 * StartAsync creates a one-shot five-second timer whose handler pings under an async lock and then
 * restarts the timer. As a result, pings never overlap, and each cycle begins five seconds after
 * the previous ping finished. Dispose ends the cycle by disposing and clearing the timer.
 */
using System;
using System.Threading.Tasks;
using System.Timers;

namespace Xamarin.Messaging.Client
{
    public class ClientMonitor : IDisposable
    {
        private static readonly ITracer tracer = Tracer.Get<ClientMonitor>();
        private readonly string clientId;
        private readonly IMessagingClient client;
        /// <summary>
        /// Seconds each ping may wait for an answer, read once at construction.
        /// </summary>
        private readonly int pingTimeoutSecs;

        private readonly AsyncLock monitorLockObject = new AsyncLock();

        private Timer completionTimer;
        private bool disposed;

        public ClientMonitor(string clientId, IMessagingClient client)
        {
            this.clientId = clientId;
            this.client = client;
            pingTimeoutSecs = GetPingTimeout();
        }

        public event EventHandler ClientNotResponsive;

        public async Task StartAsync()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(ClientMonitor));
            }

            // A second call while the timer exists does nothing, so the schedule is set up at most
            // once per monitor.
            if (completionTimer == null)
            {
                completionTimer = new Timer
                {
                    Interval = TimeSpan.FromSeconds(5).TotalMilliseconds,
                    AutoReset = false,
                    Enabled = true
                };
                completionTimer.Elapsed += async (sender, e) =>
                {
                    using (await monitorLockObject.LockAsync())
                    {
                        if (!await PingClientAsync().ConfigureAwait(false))
                        {
                            // Raised on every failed cycle, not only the first, and pinging
                            // continues afterwards.
                            ClientNotResponsive?.Invoke(this, EventArgs.Empty);
                        }

                        try
                        {
                            // The null check covers Dispose having already cleared the field.
                            completionTimer?.Start();
                        }
                        catch (ObjectDisposedException)
                        {
                            // Disposed meanwhile: the monitor has stopped.
                        }
                    }
                };
                completionTimer.Start();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Only an explicit Dispose releases the timer and marks the monitor disposed; a call
            // with false leaves the state unchanged.
            if (disposing)
            {
                completionTimer?.Dispose();
                completionTimer = null;
                disposed = true;
            }
        }

        private int GetPingTimeout()
        {
            // Reads the user-level XMA_PING_TIMEOUT_SECS variable; a missing or non-integer value
            // falls back to 30 seconds.
            if (!int.TryParse(Environment.GetEnvironmentVariable("XMA_PING_TIMEOUT_SECS", EnvironmentVariableTarget.User), out int xmaPingTimeout))
            {
                xmaPingTimeout = 30;
            }

            return xmaPingTimeout;
        }

        private async Task<bool> PingClientAsync()
        {
            // A disconnected client fails the ping without anything being sent.
            if (!client.IsConnected)
            {
                return false;
            }

            try
            {
                tracer.Verbose(Properties.Resources.ClientMonitor_PingStarting, clientId);
                // Any exception from the post counts as an unanswered ping and returns false.
                await client.PostAsync(new PingMessage { ClientId = clientId }, false, pingTimeoutSecs).ConfigureAwait(false);
                tracer.Verbose(Properties.Resources.ClientMonitor_PingAck, clientId);
                return true;
            }
            catch
            {
                tracer.Warn(Properties.Resources.ClientMonitor_PingNotAck, clientId, pingTimeoutSecs);
                return false;
            }
        }
    }
}
