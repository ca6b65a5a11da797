using System;

namespace CysaVik.Classes
{
    /// <summary>
    /// What report to build and where it goes; the main application hands it over IPC.
    /// </summary>
    [Serializable]
    public class ReportSettings
    {
        public enum OutputTargets
        {
            File,
            Email
        }

        public OutputTargets OutputTarget { get; set; }
        public ReportGenerator.Periods Period { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
    }
}
