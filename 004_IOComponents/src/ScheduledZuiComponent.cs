using System;
using System.Collections.Concurrent;
using System.Threading;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.Runtime;

namespace IOComponents
{
    /// <summary>
    /// Base class for a ZUI component that repeatedly pushes its own latest state onto
    /// its own output at a fixed interval, without ever touching its input or solving
    /// upstream.
    /// </summary>
    public abstract class ScheduledZuiComponent : ZuiComponent
    {
        #region state

        private bool _running;
        private int _intervalMs;
        private DateTime _scheduledMoment = DateTime.MinValue;

        /// <summary>
        /// Process-wide flag: 0 until the first instance attaches IdlePump, then 1, so the Idle
        /// handler is attached once however many components are created.
        /// </summary>
        private static int g_idlePumpInstalled;

        // Background threads must never touch the Grasshopper/Rhino API. They only
        // enqueue a closure; the closure runs on the Idle (UI) thread.
        private static readonly ConcurrentQueue<Action> g_uiQueue = new ConcurrentQueue<Action>();

        // Coalescing flag for RequestUpdate.
        // Prevents a burst of requests from posting more than one item onto the UI queue.
        private int _updatePending;

        // At most one RequestSolveSoon is ever queued/outstanding at a time (coalescing flag).
        private int _forcedPending;

        // Minimum gap between otherwise-un-debounced pushes (RequestUpdate/DeferredPushCallback).
        private const int MinPushSpacingMs = 10;
        private int _deferredPending;
        private DateTime _lastPushExpire = DateTime.MinValue;

        #endregion

        #region lifecycle

        protected ScheduledZuiComponent(string name, string nickname, string description,
            string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            if (Interlocked.Exchange(ref g_idlePumpInstalled, 1) == 0)
                RhinoApp.Idle += IdlePump;
        }

        /// <summary>
        /// Drains everything queued so far in one Idle event. A throwing action is reported and
        /// does not stop the actions behind it.
        /// </summary>
        private static void IdlePump(object sender, EventArgs e)
        {
            while (g_uiQueue.TryDequeue(out var action))
            {
                try { action(); }
                catch (Exception ex) { HostUtils.ExceptionReport(ex); }
            }
        }

        /// <summary>
        /// Only enqueues. The action runs on a later Idle event, never inline, so this is the only
        /// member here that background threads may call.
        /// </summary>
        private static void PostToUiThread(Action action) => g_uiQueue.Enqueue(action);

        /// <summary>
        /// Configures the periodic schedule. Call once in SolveInstance (before or independent
        /// of reading inputs) with the component's only user/script-adjustable inputs.
        /// </summary>
        /// <param name="running">Whether the periodic push should happen at all.</param>
        /// <param name="intervalMs">Target period in ms. 0 = no re-schedule.</param>
        protected void SetSchedule(bool running, int intervalMs)
        {
            _running = running;
            // Negative intervals clamp to 0, which means no periodic re-scheduling.
            _intervalMs = Math.Max(0, intervalMs);

            // On macOS a zero interval becomes MinPushSpacingMs (10 ms), so there
            // NotifyValueChanged never reaches RequestUpdate and the timer path runs instead.
            if (_intervalMs == 0 && HostUtils.RunningOnOSX)
                _intervalMs = MinPushSpacingMs;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Stop this tick's schedule; SetSchedule during the solve re-enables it and
            // AfterSolveInstance re-arms it if still running.
            _running = false;
        }

        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();
            // This runs after every solve, including solves started by ScheduleCallback, which is
            // what keeps the periodic loop going.
            SafeSchedule();
        }

        /// <summary>
        /// Wake for reactive (input-change-driven) components — subclasses call this from
        /// OnValueChange to request a coalesced data push when no interval is set.
        /// </summary>
        protected void NotifyValueChanged()
        {
            if (!_running)
                return;

            if (_intervalMs == 0)
            {
                RequestUpdate();
                return;
            }
        }

        #endregion

        #region scheduling

        private void SafeSchedule()
        {
            if (Locked)
                return;

            if (!_running)
                return;
            if (_intervalMs <= 0)
                return;

            if (GH_Timer.GlobalTimerBlock)
                return;

            var doc = OnPingDocument();
            if (doc == null || !doc.Enabled)
                return;

            DateTime currentMoment = DateTime.UtcNow;

            // Deadline-debounce: instead of dropping a too-soon tick outright, re-ask the doc
            // to fire once the window has passed so the component keeps its cadence.
            if (_scheduledMoment > currentMoment)
            {
                // A deadline already pending closer than one interval is kept, and the doc is
                // asked again for the remainder. With a 100 ms interval and 40 ms left, this
                // schedules 40 ms. The Max(1, …) covers remainders under 1 ms that truncate to 0.
                int timeDifference = (int)(_scheduledMoment - currentMoment).TotalMilliseconds;

                if (timeDifference < _intervalMs)
                {
                    doc.ScheduleSolution(Math.Max(1, timeDifference), ScheduleCallback);
                    return;
                }
            }

            doc.ScheduleSolution(_intervalMs, ScheduleCallback);
            // New deadline: with a 250 ms interval the tick is due 250 ms from now.
            _scheduledMoment = currentMoment + TimeSpan.FromMilliseconds(_intervalMs);
        }

        private void ScheduleCallback(GH_Document document)
        {
            if (Locked || !_running || GH_Timer.GlobalTimerBlock)
                return;

            // MinValue means this deadline was already consumed, so a duplicate callback for the
            // same deadline does nothing.
            if (_scheduledMoment == DateTime.MinValue)
                return;

            DateTime currentMoment = DateTime.UtcNow;

            // A callback more than 5 ms early is re-queued for the rest of the wait. Within 5 ms
            // counts as due.
            if (currentMoment + TimeSpan.FromMilliseconds(5) < _scheduledMoment)
            {
                int timeDifference = (int)(_scheduledMoment - currentMoment).TotalMilliseconds;
                document.ScheduleSolution(Math.Max(1, timeDifference), ScheduleCallback);
                return;
            }

            // Cleared before expiring so the SafeSchedule that follows the solve sets a fresh
            // deadline instead of reusing this one.
            _scheduledMoment = DateTime.MinValue;

            // Expiring without recomputing lets the scheduled solution do the solve. Restoring
            // IsModified keeps timer ticks from marking the document as changed.
            bool isModified = document.IsModified;
            ExpireSolution(false);
            document.IsModified = isModified;
        }

        #endregion

        #region one-shot solve

        /// <summary>
        /// Requests exactly one re-solve. The request is handed to the Idle thread, which
        /// schedules a solution that expires this component once.
        ///
        /// Coalesced: at most one pending at a time (<see cref="_forcedPending"/>).
        /// </summary>
        protected void RequestSolveSoon()
        {
            if (Interlocked.Exchange(ref _forcedPending, 1) == 1)
                return; // debounce: one re-solve already queued

            PostToUiThread(ScheduleForcedSolve);
        }

        private void ScheduleForcedSolve()
        {
            // The flag is cleared before the guards, so a later RequestSolveSoon can queue again
            // even when this attempt returns early.
            Interlocked.Exchange(ref _forcedPending, 0); // clear first

            if (Locked || GH_Timer.GlobalTimerBlock)
                return;

            var doc = OnPingDocument();
            if (doc == null || !doc.Enabled)
                return;

            doc.ScheduleSolution(MinPushSpacingMs, ForcedSolveCallback);
        }

        private void ForcedSolveCallback(GH_Document document)
        {
            // _running is not checked here, so a forced solve still happens while the periodic
            // schedule is stopped.
            if (Locked || GH_Timer.GlobalTimerBlock)
                return;

            bool isModified = document.IsModified;
            ExpireSolution(false);
            document.IsModified = isModified;
        }

        #endregion

        #region on-demand update (reactive, value-change strategies)

        /// <summary>
        /// Requests a data push. May be called from a background thread: it only posts an
        /// item to the Idle (UI) thread, which schedules the deferred push. A flood of rapid
        /// requests coalesces to one push per <see cref="MinPushSpacingMs"/> window
        /// (see ExpireOnUiThread/DeferredPushCallback).
        /// </summary>
        private void RequestUpdate()
        {
            // A deferred push is already queued: it will pick up whatever the callers
            // just changed.
            if (_deferredPending == 1)
                return;

            // The read of _deferredPending above is plain. A stale value costs only one extra
            // ExpireOnUiThread, which re-checks the flag atomically.
            if (Interlocked.Exchange(ref _updatePending, 1) == 1)
                return; // debounce: one push already queued for this burst

            PostToUiThread(ExpireOnUiThread);
        }

        private void ExpireOnUiThread()
        {
            Interlocked.Exchange(ref _updatePending, 0); // clear first

            // Re-read guards right before acting — definition state can change between
            // post and dequeue.
            if (Locked || !_running || GH_Timer.GlobalTimerBlock)
                return;

            var doc = OnPingDocument();
            if (doc == null || !doc.Enabled)
                return;

            if (Interlocked.Exchange(ref _deferredPending, 1) == 1)
                return; // a deferred push is already queued

            // Wait is the rest of the 10 ms window since the last push: 3 ms after a push it is 7
            // ms. Once the window has passed it is at least 1 ms.
            var span = DateTime.UtcNow - _lastPushExpire;
            int wait = Math.Max(1, MinPushSpacingMs - (int)Math.Min(MinPushSpacingMs, span.TotalMilliseconds));
            doc.ScheduleSolution(wait, DeferredPushCallback);
        }

        /// <summary>
        /// Deferred data push: runs about <see cref="MinPushSpacingMs"/> after the last push
        /// and expires this component, preserving the document's modified state.
        /// </summary>
        private void DeferredPushCallback(GH_Document document)
        {
            // Cleared first so a request arriving while this callback runs can queue another push
            // instead of being lost.
            Interlocked.Exchange(ref _deferredPending, 0); // clear first (lost-wakeup-safe)

            if (Locked || !_running || GH_Timer.GlobalTimerBlock)
                return;
            if (!document.Enabled)
                return;

            // Floor against back-to-back deferred pushes: measure from the last one that
            // actually ran, re-queue for the remainder if the gap is too small.
            var since = DateTime.UtcNow - _lastPushExpire;
            if (since < TimeSpan.FromMilliseconds(MinPushSpacingMs))
            {
                // Re-arms only if no other request claimed the flag in the meantime.
                if (Interlocked.Exchange(ref _deferredPending, 1) == 0)
                {
                    int wait = Math.Max(1, MinPushSpacingMs - (int)since.TotalMilliseconds);
                    document.ScheduleSolution(wait, DeferredPushCallback);
                }
                return;
            }

            // The push is stamped before expiring, so spacing is measured from the start of each
            // push.
            _lastPushExpire = DateTime.UtcNow;

            bool isModified = document.IsModified;
            ExpireSolution(false);
            document.IsModified = isModified;
        }

        #endregion
    }
}
