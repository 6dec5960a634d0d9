/*
 * Adds throttled progress reporting to a managed thread job. Subclasses call
 * SetupActionAndIncrement when a new action starts and SetupPercent as it advances, and both feed
 * __Report, which raises OnProgress through SyncronizedCall. A new action, or a percent of 100 or
 * more, reports at once; other percent updates report only after the reporting period has passed
 * since the last report.
 */
using System;
using Common;

namespace NetFSTools
{
    /// <summary> A thread job that reports its progress as "action i of N, p%", at most once per reporting period (ms) </summary>
    public abstract class ReportableThreadJob : ManagableThreadJob
    {
        public delegate void OnProgressProc(ReportableThreadJob Job, string Action, uint ActionIndex, uint Percent);
        public event OnProgressProc OnProgress = null;

        uint __TotalActions;
        uint __ActionIndex = 0;
        string __Action = "";
        uint __Percent = 0;
        int __ReportingPeriod;
        /// <summary>
        /// MinValue makes the first unforced report pass the period check.
        /// </summary>
        DateTime __LastReport = DateTime.MinValue;

        public ReportableThreadJob(uint TotalActions, int ReportingPeriod)
        {
            __TotalActions = TotalActions;
            __ReportingPeriod = ReportingPeriod;
        }

        public uint TotalActions
        {
            get { return __TotalActions; }
            set { __TotalActions = value; }
        }

        protected void SetupActionAndIncrement(string Action)
        {
            __Action = Action;
            __ActionIndex++;
            __Percent = 0;
            __Report(true);
        }

        protected void SetupPercent(uint Percent)
        {
            __Percent = Percent;
            __Report(Percent >= 100);
        }

        void __Report(bool Force)
        {
            DateTime Now = DateTime.Now;
            if (!Force && (Now - __LastReport).TotalMilliseconds < __ReportingPeriod)
                return;
            __LastReport = Now;
            SyncronizedCall(OnProgress, this, __Action, __ActionIndex, __Percent);
        }
    }
}
