using System;
using CysaVik.Classes;

namespace CysaVik
{
    /// <summary>
    /// The object the main application serves over IPC: it commands the processor through
    /// ExecutionStatus, and the processor writes its progress back.
    /// </summary>
    public class IPCData : MarshalByRefObject
    {
        public enum ExecutionStates
        {
            Sleeping,
            QuickNewCreatedCheck,
            NewCreatedCheck,
            ProcessingAfterWatching,
            ProcessingAfterPause,
            ProcessingAfterRun,
            PostProcessingAfterPause,
            PostProcessingAfterRun,
            ReportGenerationAfterWatching,
            ReportGenerationAfterPause,
            ReportGenerationAfterRun,
            LinkEditingAfterPause,
            FullyReadFoldersUpdateAfterPause,
            FullyReadFoldersUpdateAfterRun
        }

        /// <summary>
        /// Set by the processor after each regular processing in its own process.
        /// </summary>
        public static DateTime LastProcessedRegularlyUTC { get; set; }

        public ExecutionStates ExecutionStatus { get; set; } = ExecutionStates.Sleeping;
        public bool Initializing { get; set; } = true;
        public bool ShutDownProcesses { get; set; }
        public long LastOptionsChanged { get; set; }
        public long LastReceived { get; set; }
        public DateTime LastQuickCheck { get; set; }
        public DateTime LastFullCheck { get; set; }
        public DateTime LastRegularCheckOrProcessing { get; set; }
        public long LastProcessedRegularly { get; set; }
        public long LastProcessedSubsequently { get; set; }
        public int WatcherCurrentCount { get; set; }
        public int ProcessorCurrentCount { get; set; }
        public int PostProcessTotalCount { get; set; }
        public int PostProcessCurrentCount { get; set; }
        public int PostProcessSuccessCount { get; set; }
        public int PostProcessNotOverwrittenCount { get; set; }
        public int PostProcessErrorCount { get; set; }
        public int PostProcessNoMatchCount { get; set; }
        public bool CancelPostProcessing { get; set; }
        public bool PostProcessingFinished { get; set; }
        public ReportSettings ReportSettings { get; set; }

        /// <summary>
        /// The object lives as long as the main application serves it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
