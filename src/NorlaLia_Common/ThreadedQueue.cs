/*
 * Runs callbacks one at a time, in arrival order, on a single background thread. RegisterCallBack
 * returns an enqueue function tied to a key of its own. Each value passed to it can be dropped by
 * the caller's duplicate finder; otherwise it joins one list shared by all registrations. Start
 * creates the worker, and Stop drops pending entries and waits for the worker to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NorlaLia_Common
{
    public class ThreadedQueue
    {
        private class Entry
        {
            public object CallBack;
            public object Value;
            public Action Process;
        }

        private readonly List<Entry> _entries = new List<Entry>();
        private Thread _worker;

        public Action<T> RegisterCallBack<T>(Func<T, T[], IEnumerable<object>, bool> duplicateEntryFinder, Action<T> entryProcessor)
        {
            // A fresh object per registration marks which pending entries belong to it.
            object callBack = new object();
            return value =>
            {
                lock (_entries)
                {
                    T[] pendingValues = _entries.Where(e => e.CallBack == callBack).Select(e => (T)e.Value).ToArray();
                    // The finder gets the new value, the pending values of this registration and
                    // the pending values of all registrations. Returning true drops the new value.
                    // It runs while the lock is held.
                    if (duplicateEntryFinder(value, pendingValues, _entries.Select(e => e.Value).ToArray()))
                    {
                        return;
                    }
                    _entries.Add(new Entry { CallBack = callBack, Value = value, Process = () => entryProcessor(value) });
                    // Entries added before Start stay queued until a worker exists.
                    Monitor.PulseAll(_entries);
                }
            };
        }

        public void Start()
        {
            lock (_entries)
            {
                if (_worker == null)
                {
                    _worker = new Thread(processEntries) { IsBackground = true, Name = "ThreadedQueue" };
                    _worker.Start();
                }
            }
        }

        public void Stop()
        {
            Thread worker;
            lock (_entries)
            {
                worker = _worker;
                _worker = null;
                // Pending entries are discarded, so none of them runs after Stop.
                _entries.Clear();
                Monitor.PulseAll(_entries);
            }
            // Join is skipped when Stop is called from an entry running on the worker, because
            // that thread would otherwise wait for itself.
            if (worker != null && worker != Thread.CurrentThread)
            {
                worker.Join();
            }
        }

        private void processEntries()
        {
            while (true)
            {
                Entry entry;
                lock (_entries)
                {
                    // The loop checks the worker field on each wake-up, so after Stop, or after a
                    // Start that made a new worker, this thread stops waiting and returns.
                    while (_worker == Thread.CurrentThread && _entries.Count == 0)
                    {
                        Monitor.Wait(_entries);
                    }
                    if (_worker != Thread.CurrentThread)
                    {
                        return;
                    }
                    entry = _entries[0];
                    _entries.RemoveAt(0);
                }

                // The entry runs outside the lock, so processors can enqueue further values
                // without blocking.
                try
                {
                    entry.Process();
                }
                catch (Exception)
                {
                    // one failed entry does not stop the queue
                }
            }
        }
    }
}
