/*
 * Runs a repeating job on a background thread behind a small state machine that is guarded by
 * workerStateLock. RequestStart and RequestStop only move workerState between its four values.
 * Subclasses decide how work begins by overriding StartBackgroundWorker. BackgroundWorkerTask
 * starts a new thread that calls InitBackGroundTask once, then calls DoWork until a stop is
 * requested. A start that arrives while a stop is pending flips the state back to running, and the
 * thread checks for this after its loop so it can launch a new worker instead of stopping.
 */
using System.Threading;

namespace EV3
{
    public abstract class BackgroundWorkerBase
    {
        private const string tag = "BackgroundWorkerBase";
        private const int ctx = (int)LoggerContext.LowLevel;

        public string className = "Unknown";
        protected WorkerState workerState;
        protected object workerStateLock = new object();
        public int cycleCount = 0;

        protected enum WorkerState
        {
            isStopped,
            isRunning,
            isStarting,
            requestedStopping
        }

        public void RequestStart()
        {
            Logger.D(ctx, tag, @"[RequestStart] = " + workerState.ToString());
            lock (workerStateLock)
            {
                // Starting an already running or starting worker does nothing.
                if ((workerState == WorkerState.isRunning) || (workerState == WorkerState.isStarting))
                    return;
                // Cancels a pending stop: if the loop has not yet seen it, the loop keeps going;
                // otherwise the end-of-loop check starts a new thread.
                if (workerState == WorkerState.requestedStopping)
                {
                    workerState = WorkerState.isRunning;
                    return;
                }
                if (workerState == WorkerState.isStopped)
                {
                    // isStarting is set before StartBackgroundWorker while the lock is still held,
                    // so a concurrent RequestStart returns early instead of starting a second
                    // worker.
                    workerState = WorkerState.isStarting;
                    StartBackgroundWorker();
                }
            }
        }
        public virtual void RequestStop()
        {
            Logger.D(ctx, tag, @"[RequestStop] = " + workerState.ToString());
            // Only marks the request; the worker itself sets isStopped once its loop ends.
            lock (workerStateLock)
                if (workerState != WorkerState.isStopped)
                    workerState = WorkerState.requestedStopping;
        }
        protected abstract void StartBackgroundWorker();
    }
    public abstract class BackgroundWorkerTask : BackgroundWorkerBase
    {
        private const string tag = "BackgroundWorkerTask";
        private const int ctx = (int)LoggerContext.LowLevel;

        private Thread worker;
        protected abstract void DoWork();
        private void WorkerTask()
        {
            try 
            {
                lock (workerStateLock)
                {
                    // A stop requested between thread creation and this point ends the thread
                    // before InitBackGroundTask or any DoWork runs.
                    if (workerState == WorkerState.requestedStopping)
                    {
                        workerState = WorkerState.isStopped;
                        return;
                    }
                    workerState = WorkerState.isRunning;
                }

                Logger.D(ctx, tag, className + " WorkerTask:starting");
                InitBackGroundTask();
                // The loop reads workerState without the lock. An exception from DoWork is
                // swallowed so the loop keeps running, and cycleCount counts only cycles that
                // finished without throwing.
                while (workerState != WorkerState.requestedStopping)
                {
                    try
                    {
                        DoWork();
                        cycleCount++;
                    }
                    catch
                    {
                    }
                }

                // A start that came after the loop ended runs a new worker.
                lock (workerStateLock)
                    if (workerState == WorkerState.isRunning)
                        StartBackgroundWorker();
                    else
                        workerState = WorkerState.isStopped;
                Logger.D(ctx, tag, @"[" + className + "] WorkerTask:stopping...");
            } catch
            {
                // Any exception outside the loop, such as one from InitBackGroundTask, leaves the
                // worker stopped so a later RequestStart can start it again.
                lock (workerStateLock)
                    workerState = WorkerState.isStopped;
            }
        }
        protected override void StartBackgroundWorker()
        {
            // Each start creates a new thread; the worker field keeps only the latest one.
            worker = new Thread(() => WorkerTask());
            worker.Start();
        }
        protected virtual void InitBackGroundTask()
        {
        }
    }
}
