/*
 * Holds a daily window as times on one shared reference date, and checks whether the current clock
 * time falls inside it.
 */
using CysaVik.Classes.Options;
using System;

namespace CysaVik
{
    [Serializable]
    public class BusinessHour
    {
        public DateTime From { get; set; } = OptionsProcessing.cDateForLimitProcessingWindow.AddHours(9);
        public DateTime To { get; set; } = OptionsProcessing.cDateForLimitProcessingWindow.AddHours(17);

        public bool GetIsValidProcessingTime()
        {
            DateTime now = DateTime.Now;
            DateTime testTime = OptionsProcessing.cDateForLimitProcessingWindow.AddHours(now.Hour)
                .AddMinutes(now.Minute)
                .AddSeconds(now.Second);

            // From is inclusive and To exclusive, so exactly 17:00:00 is outside the default
            // window.
            return (testTime >= From && testTime < To);
        }
    }
}
