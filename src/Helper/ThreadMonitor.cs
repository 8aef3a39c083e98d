using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Pancake.Dataset;
using Pancake.Utility;
// ReSharper disable RedundantNameQualifier

namespace Pancake.Helper
{
    class ThreadMonitor
    {
        public delegate void OnThreadHang(StackTrace st);

        private Thread _thread;
        private readonly OnThreadHang _hangFunc;
        internal AtomicBool run = new AtomicBool(false);
        private Dispatcher _currentDispatcher;

        private int _exitcode = -1;
        internal int ExitCode
        {
            // -2 means still running. -1 means not started or no result set. 0 means cancelled. 1
            // means no dispatcher was found.
            get => IsRunning ? -2 : _exitcode;
            set => _exitcode = value;
        }
        private AtomicBool _cancelled = new AtomicBool(false);
        private int _pollingFrequency = 10000, _delayThreshold = 1000, _stackTraceIterations = 50;

        public ThreadMonitor(Thread thread, OnThreadHang func)
        {
            _thread = thread;
            _hangFunc = func;
        }
        public bool IsRunning => InternalTask != null && !InternalTask.IsCompleted;
        public bool IsIdlingApproach { get; private set; }
        internal Task InternalTask { get; private set; }

        /// <summary>
        /// set the frequencies - cannot be set when running
        /// </summary>
        /// <returns>false when cannot be set</returns>
        public bool SetDuration(int pollFreq, int delayTh, int waitBeforeRaise)
        {
            if (IsRunning) return false;

            _pollingFrequency = pollFreq;
            _delayThreshold = delayTh;
            _stackTraceIterations = waitBeforeRaise;
            return true;
        }

        /// <summary>
        /// cancel work
        /// </summary>
        /// <returns>Whether cancelled</returns>
        public bool Cancel()
        {
            _cancelled.Value = true;
            // Waits at most 30 seconds, roughly the worst-case sleep between cancel checks.
            InternalTask.Wait(30000); // 30 sec
            return !IsRunning;
        }

        /// <summary>
        /// Create and run Task
        /// </summary>
        /// <returns>Whether launched</returns>
        public bool Run()
        {
            _cancelled.Value = false;
            InternalTask = Task.Factory.StartNew(GetAction(), TaskCreationOptions.LongRunning);
            return IsRunning;
        }

        /// <summary>
        ///  get proper worker method
        /// </summary>
        private Action GetAction()
        {
            return UseIdlingApproach ? GetMacAction() : GetWinAction();
        }

        public static bool UseIdlingApproach => Config.IsMac || HangDetector.ForceIdlingApproach;

        /// <summary>
        /// Check if Grasshopper recently ran a solution
        /// </summary>
        private Action GetMacAction()
        {
            IsIdlingApproach = true;
            GhIdlingMonitor.RegisterIdlingEvent();
            return () =>
            {
                // Seconds a solution may run before it counts as hung: one full Windows-style wait
                // plus one poll. With the defaults, (1000 * 50 + 10000) / 1000 = 60 seconds.
                var abandonThreshold = (_delayThreshold * _stackTraceIterations + _pollingFrequency) / 1000; // seconds

                run.Value = true; // ready to "respond cancellation"

                while (true)
                {
                    Thread.Sleep(_pollingFrequency);

                    if (_cancelled.Value) break; // must be tested on a regular time basis

                    if (GhIdlingMonitor.IsInSolution)
                    {
                        if (GhIdlingMonitor.SecondsToLastSolutionStart > abandonThreshold)
                        {
                            try { _hangFunc?.Invoke(null); }
                            catch (Exception) { /* ignored */ }

                            // Restarting the timer keeps a long solution from calling the hang
                            // handler on every poll; it is called at most once per threshold.
                            GhIdlingMonitor.RefreshTimer();
                        }
                    }
                }

                ExitCode = 0; // cancel
                run.Value = false;
            };
        }

        /// <summary>
        /// Test the dispatcher thread repetatively. If dispatcher takes too long to respond, suspend the thread and optionally throw an error.
        /// </summary>
        private Action GetWinAction()
        {
            IsIdlingApproach = false;
            // This must be captured on the thread that calls Run, which is meant to be the
            // monitored UI thread. Inside the worker lambda it would return the worker's own
            // dispatcher.
            _currentDispatcher = Dispatcher.CurrentDispatcher;
            return () =>
            {
                run.Value = true; // ready to responded cancellation

                while (true)
                {
                    Thread.Sleep(_pollingFrequency);
                    if (_cancelled.Value) // must be tested on a regular time basis
                    {
                        ExitCode = 0;
                        run.Value = false;
                        break;
                    }

                    var dispatcher = _currentDispatcher;

                    if (dispatcher == null) // cannot find the dispatcher
                    {
                        ExitCode = 1; // error
                        run.Value = false;
                        break;
                    }

                    // An empty no-op posted at Send priority measures only whether the dispatcher
                    // thread is free to pump messages.
                    var dispatchOp = dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { }));
                    // The wait is split into _stackTraceIterations sleeps of _delayThreshold ms
                    // each, so cancellation and completion are checked about once a second rather
                    // than once per full wait.
                    for (var iter = 0; iter < _stackTraceIterations; iter ++)
                    {
                        if (_cancelled.Value) break; // save some time
                        Thread.Sleep(_delayThreshold);
                        if (dispatchOp.Status == DispatcherOperationStatus.Completed || dispatchOp.Status == DispatcherOperationStatus.Aborted) break;
                    }

                    // A still-queued probe is aborted so stale no-ops do not pile up in the
                    // dispatcher queue across polls.
                    if (dispatchOp.Status == DispatcherOperationStatus.Executing || dispatchOp.Status == DispatcherOperationStatus.Pending)
                        dispatchOp.Abort();

                    if (_cancelled.Value)
                    {
                        ExitCode = 0;
                        run.Value = false;
                        break;
                    }

                    // The dispatcher answered in time, so the thread is not hung and nothing is
                    // reported.
                    if (dispatchOp.Status == DispatcherOperationStatus.Completed) continue;

                    // On the newer runtime the handler gets a null trace, because Suspend, Resume
                    // and stack capture are not used there.
                    if (Config.IsNewNetRuntime)
                    {
                        // Avoid Thread.Suspend() in .Net 5 (and .Net Core 3?)
                        try
                        {
                            _hangFunc?.Invoke(null);
                            continue;
                        }
                        catch (Exception) { continue; }
                    }

                    try
                    {
                        var st = GetStackTrace(_thread);
                        // The thread stays suspended while the handler runs, so the handler sees
                        // the frozen state. Every Suspend here is paired with the Resume below,
                        // which runs even when the handler throws.
                        _thread.Suspend();
                        try { _hangFunc?.Invoke(st); }
                        finally { _thread.Resume(); }
                    }
                    catch (Exception) { /* ignored */ }
                }
            };
        }

        // Auto spin a new thread for not being blocked by the main thread
        private static StackTrace GetStackTrace(Thread targetThread)
        {
            // Stack capture relies on Thread.Suspend, which is used only on the Windows desktop
            // runtime.
            if (Config.IsMac || Config.IsNewNetRuntime) return null;
            try
            {
                StackTrace stackTrace = null;
                var ready = new ManualResetEventSlim();

                // auto-resume after specified duration
                new Thread(() =>
                {
                    ready.Set();
                    // The watchdog resumes the target after 200 ms. This frees it if capturing the
                    // stack blocks after the Suspend below.
                    Thread.Sleep(200); // MUST wait untill MonitoredThread really sleeps
                    try { targetThread.Resume(); }
                    catch { /* ignored */}
                }).Start();

                // wait until the auto-resume thread gets ready
                ready.Wait();

                // NOTE: Suspend() and Resume() is buggy, they increase the SuspendCount and ResumeCount,
                //       need to call Suspend() and Resume() same amount of times respectively
                targetThread.Suspend();

                try
                {
                    stackTrace = StackTraceHelper.Create(targetThread);
                }
                catch { /* ignored */ }
                finally
                {
                    // A failed Resume leaves the captured trace in doubt, so it is thrown away.
                    try { targetThread.Resume(); }
                    catch { stackTrace = null; }
                }
                return stackTrace;
            }
            catch { return null; }
        }
    }
}
