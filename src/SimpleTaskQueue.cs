/*
 * Runs queued actions one at a time, in order, on a single dedicated thread that the constructor
 * starts. AddTask appends under a lock and then signals an event. The worker wakes, takes the
 * whole queue as one batch and runs it outside the lock, so callers never wait on running actions.
 * Dispose signals termination, raises a stop flag that the worker checks after each action, and
 * joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GarmeMex
{
    public class SimpleTaskQueue : IDisposable
    {
        public SimpleTaskQueue(string threadName)
        {
            _threadName = threadName;
            _workThread = new Thread(ProcessQueue);
            _workThread.Start();
        }

        #region Public

        public void AddTask(Action action)
        {
            lock (_locker)
            {
                _queue.Enqueue(action);
            }

            // The event is signalled after the lock is released. It is manual-reset, so it stays
            // set until the worker resets it.
            _newItemsEvent.Set();
        }

        public void Dispose()
        {
            try
            {
                _terminateEvent.Set();

                lock (_locker)
                {
                    _stop = true;
                }

                _workThread.Join();

                _newItemsEvent.Dispose();
                _terminateEvent.Dispose();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Private

        private void ProcessQueue()
        {
            Thread.CurrentThread.Name = _threadName;

            while (true)
            {
                // When both events are set, WaitAny returns the lower index, so pending items win
                // over termination. The _stop check below then cuts that batch short.
                var ret = WaitHandle.WaitAny(new WaitHandle[] {_newItemsEvent, _terminateEvent});
                if (ret == 1)
                {
                    break;
                }

                _newItemsEvent.Reset();

                Queue<Action> copy;
                lock (_locker)
                {
                    copy = new Queue<Action>(_queue);
                    _queue.Clear();
                }

                foreach (var item in copy)
                {
                    try
                    {
                        // Exceptions from an action are swallowed, so one failing task does not
                        // end the worker thread.
                        item.Invoke();
                    }
                    catch (Exception)
                    {
                    }

                    lock (_locker)
                    {
                        // Once Dispose has set _stop, the rest of the batch is dropped after the
                        // current action finishes.
                        if (_stop)
                        {
                            return;
                        }
                    }
                }
            }
        }

        #endregion

        #region Members

        private readonly object _locker = new object();
        private readonly string _threadName;
        private readonly Queue<Action> _queue = new Queue<Action>();
        private readonly ManualResetEvent _newItemsEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _terminateEvent = new ManualResetEvent(false);
        private readonly Thread _workThread;
        private bool _stop;

        #endregion
    }
}
