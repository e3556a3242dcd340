/*
 * Runs the tasks queued to it one at a time, in queue order, on one dedicated background STA
 * thread that consumes a blocking queue until adding is completed. A task runs inline only when
 * the request comes from that same thread; otherwise it waits its turn in the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    public sealed class SingleThreadTaskScheduler : TaskScheduler, IDisposable
    {
        private readonly Thread thread;
        private bool disposed;

        private BlockingCollection<Task> tasks;

        public SingleThreadTaskScheduler()
        {
            tasks = new BlockingCollection<Task>();
            thread = new Thread(() => {
                foreach (var task in tasks.GetConsumingEnumerable())
                    TryExecuteTask(task);
            }) {
                IsBackground = true
            };

            // The apartment state has to be set before Start, since it can't be changed once the
            // thread is running.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public override int MaximumConcurrencyLevel => 1;

        protected override void QueueTask(Task task) =>
            tasks.Add(task);

        protected override IEnumerable<Task> GetScheduledTasks() => tasks.ToArray();

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            if (Thread.CurrentThread == thread)
                return TryExecuteTask(task);

            return false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing) {
                if (tasks != null) {
                    // Completing the queue ends the consuming loop after the queued tasks have
                    // run, and Join waits for that, so Dispose blocks until pending work finishes
                    // and must not be called from the scheduler's own thread.
                    tasks.CompleteAdding();
                    thread.Join();
                    tasks = null;
                }

                disposed = true;
            }
        }

    }
}
