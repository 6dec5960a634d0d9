using System;

namespace NetFSTools
{
    /// <summary> A job that finds partitions in the structures of a scan; each find goes into the context and to OnFoundPartition </summary>
    public abstract class PartitionFinder : ReportableThreadJob
    {
        public delegate void OnFoundPartitionProc(PartitionFinder Finder, PartitionInfo Partition);
        public event OnFoundPartitionProc OnFoundPartition = null;

        FSScannerContext __Context;

        public PartitionFinder(FSScannerContext Context, uint TotalActions, int ReportingPeriod)
            : base(TotalActions, ReportingPeriod)
        {
            __Context = Context;
        }

        public FSScannerContext Context
        {
            get { return __Context; }
        }

        public abstract string AlgorithmName { get; }

        /// <summary>
        /// The partition is stored in the context before OnFoundPartition is raised.
        /// </summary>
        protected void NotifyFoundPartition(PartitionInfo Partition)
        {
            __Context.AddPartitionInfo(Partition);
            SyncronizedCall(OnFoundPartition, this, Partition);
        }

        public void Start()
        {
            // This starts the job with a null argument.
            Start(null);
        }
    }
}
