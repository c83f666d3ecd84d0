/*
 * Runs one synchronisation pass under a single cancellation source. The AD and SCIM snapshots are
 * fetched concurrently, paired up by SyncData and handed to SyncManager. Launch runs a pass on the
 * thread pool, Shutdown cancels it and waits, and Dispose releases the source and the task.
 * Failures are logged rather than thrown, and SyncFinished is raised after a pass that succeeds or
 * fails with a logged error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using GarmeMex.AD;
using GarmeMex.SCIM;

namespace GarmeMex
{
    public class SyncCore: IDisposable
    {
        #region Constructor

        public SyncCore(ADConfig config)
        {
            _config = config;
            _cancelTokenSource = new CancellationTokenSource();
        }

        #endregion

        #region Public

        public void Launch()
        {
            _syncTask?.Dispose();
            // The token source is created only once, in the constructor. After Shutdown has
            // cancelled it, a later Launch gets a task that is already cancelled. Disposing the
            // previous task throws if that task has not completed.
            _syncTask = Task.Run(() => RunSync(), _cancelTokenSource.Token);
        }

        /// <summary>
        /// This function must be called synchronously
        /// </summary>
        public void RunSync()
        {
            try
            {
                var cancelToken = this._cancelTokenSource.Token;

                var adProvider = new AD.DataProvider(_config, cancelToken);
                var adTask = adProvider.GetDataSnapshotAsync();
                var scimProvider = new SCIM.DataProvider(_config, cancelToken);
                var scimTask = scimProvider.GetDataSnapshotAsync();
                // WaitAll blocks until both fetches end, and wraps any fault or cancellation from
                // either one in a single AggregateException, which is caught below.
                Task.WaitAll(adTask, scimTask);

                var syncData = new SyncData(this._config, cancelToken);
                syncData.Process(adTask.Result, scimTask.Result);

                var syncManager = new SyncManager(this._config, cancelToken);
                syncManager.Execute(syncData);

                logger.Info("Sync completed");
            }
            catch (AggregateException ae)
            {
                logger.Error("Sync failed: " + ae.Message.Trim());
                foreach (var e in ae.InnerExceptions)
                {
                    logger.Error("Error: " + GetFullMessage(e));
                }
            }
            catch (OperationCanceledException)
            {
                // A bare cancellation is rethrown, so the task ends as cancelled and SyncFinished
                // is not raised.
                throw;
            }
            catch (Exception e)
            {
                logger.Error("Sync failed: unexpected exception");
                logger.Error("Error: " + GetFullMessage(e));
            }

            SyncFinished?.Invoke(null, EventArgs.Empty);
        }

        public void Shutdown()
        {
            try
            {
                this._cancelTokenSource.Cancel();
                _syncTask?.Wait();
            }
            catch (AggregateException ae)
            {
                // Returning true for every inner exception marks them all as handled, so Shutdown
                // does not throw from the wait.
                ae.Handle(x =>
                {
                    if (x is TaskCanceledException)
                    {
                        logger.Warn("Sync canceled");
                    }
                    else
                    {
                        logger.Error("Sync shutdown error: " + GetFullMessage(x));
                    }
                    return true;
                });
            }
        }

        public void Dispose()
        {
            // Call this after Shutdown, because Task.Dispose throws for a task that has not
            // completed.
            _cancelTokenSource?.Dispose();
            _syncTask?.Dispose();
        }

        #endregion

        #region Events

        public event EventHandler SyncFinished;

        #endregion

        #region Private

        private static string GetFullMessage(Exception ex)
        {
            // Joins the chain of messages. For example, an outer "Load failed" with an inner
            // "timeout" gives "Load failed -> timeout".
            return ex.InnerException == null ?
                ex.Message.TrimEnd() :
                ex.Message.TrimEnd() + " -> " + GetFullMessage(ex.InnerException);
        }

        private readonly ADConfig _config;
        private readonly CancellationTokenSource _cancelTokenSource;
        private static readonly Logger logger = new Logger("CORE");
        private Task _syncTask;

        #endregion
    }
}
