using System;
using CysaVik.Classes.Options;

namespace IXDEVOProcessor.Classes
{
    public class Helper
    {
        /// <summary>
        /// Checks if the current time is within the valid processing window.
        /// Returns true if processing is allowed at the current time, or if the processing window is not limited.
        /// </summary>
        public static bool GetIsValidProcessingWindow()
        {
            // Today's time of day is moved onto a fixed reference date, so the comparison only
            // holds if ProcessFrom and ProcessTo carry that same date.
            DateTime now = DateTime.Now;
            DateTime compareNow = OptionsProcessing.cDateForLimitProcessingWindow
                .AddHours(now.Hour)
                .AddMinutes(now.Minute)
                .AddSeconds(now.Second);

            if (CysaVik.Options.Instance.Processing.LimitProcessingWindow)
            {
                var processWeekdays = CysaVik.Options.Instance.Processing.ProcessWeekdays;

                // ProcessTo is exclusive: with 08:00 to 17:00, processing stops at 17:00:00.
                return processWeekdays.Contains(now.DayOfWeek)
                    && compareNow >= CysaVik.Options.Instance.Processing.ProcessFrom
                    && compareNow < CysaVik.Options.Instance.Processing.ProcessTo;
            }

            return true;
        }
    }
}
