/*
 * Schedules tasks to run in the order they were queued on at most a fixed number of thread-pool
 * workers at a time. QueueTask appends to a shared list and starts a worker only while fewer
 * workers than the limit are running. Each worker drains the list and exits when it is empty. The
 * worker count is changed only under the list's lock.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorlaLia_Common
{
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
        private readonly int _maximumConcurrencyLevel;
        private int _runningWorkers;

        public LimitedConcurrencyLevelTaskScheduler(int maximumConcurrencyLevel)
        {
            _maximumConcurrencyLevel = maximumConcurrencyLevel;
        }

        public override int MaximumConcurrencyLevel
        {
            get { return _maximumConcurrencyLevel; }
        }

        protected override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                _tasks.AddLast(task);
                // With a limit of 2 and three tasks queued at once, two workers start and the
                // third task waits for either of them. With a limit of 0 or less no worker ever
                // starts.
                if (_runningWorkers < _maximumConcurrencyLevel)
                {
                    _runningWorkers++;
                    ThreadPool.UnsafeQueueUserWorkItem(_ => runTasks(), null);
                }
            }
        }

        private void runTasks()
        {
            while (true)
            {
                Task task;
                lock (_tasks)
                {
                    if (_tasks.Count == 0)
                    {
                        // The decrement shares the lock with QueueTask's check, so a task queued
                        // just as the last worker leaves starts a new worker.
                        _runningWorkers--;
                        return;
                    }
                    task = _tasks.First.Value;
                    _tasks.RemoveFirst();
                }
                // The task runs outside the lock, so other tasks can be queued while it executes.
                TryExecuteTask(task);
            }
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Running inline could pass the limit: every task runs on the scheduler's own workers.
            return false;
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (_tasks)
            {
                // A copy is returned, so callers never iterate the live list.
                return _tasks.ToArray();
            }
        }
    }
}
