/*
 * Records, per profile, the time of the last regular run and of the last catch-up run with its
 * date range, and turns them into display strings in a given culture. DateTime.MinValue marks a
 * time that was never set. The MinValue/MaxValue pair marks an unlimited catch-up range.
 */
using System;
using System.Globalization;

namespace CysaVik
{
    public class ProfileStatus
    {
        /// <summary>
        /// These are sentinel bounds: a range equal to both is shown as unlimited instead of as
        /// dates.
        /// </summary>
        public static DateTime cUnlimitedCaughtUpFrom = DateTime.MinValue;
        public static DateTime cUnlimitedCaughtUpTo = DateTime.MaxValue;

        public int ProfileId { get; set; }
        public DateTime LastApplicationTime { get; set; } = DateTime.MinValue;
        public DateTime LastCaughtUpTime { get; set; } = DateTime.MinValue;
        public DateTime CaughtUpFrom { get; set; } = cUnlimitedCaughtUpFrom;
        public DateTime CaughtUpTo { get; set; } = cUnlimitedCaughtUpTo;

        public string GetLastApplicationTime(CultureInfo originalCultureInfo)
        {
            if (LastApplicationTime == DateTime.MinValue)
            {
                return "-";
            }

            return LastApplicationTime.ToString(originalCultureInfo);
        }

        public string GetLastCaughtUpTime(CultureInfo originalCultureInfo)
        {
            string result = "-";

            // If only one bound is a sentinel, neither branch matches and the result stays "-".
            if (LastCaughtUpTime != DateTime.MinValue 
                && CaughtUpFrom != cUnlimitedCaughtUpFrom 
                && CaughtUpTo != cUnlimitedCaughtUpTo)
            {
                // The "d" format gives the short date pattern of the passed culture.
                result = LastCaughtUpTime.ToString(originalCultureInfo) + " (" + CaughtUpFrom.ToString("d", originalCultureInfo) + " - " + CaughtUpTo.ToString("d", originalCultureInfo) + ")";
            }
            else if (LastCaughtUpTime != DateTime.MinValue
               && CaughtUpFrom == cUnlimitedCaughtUpFrom
               && CaughtUpTo == cUnlimitedCaughtUpTo)
            {
                result = LastCaughtUpTime.ToString(originalCultureInfo) + " (" + SharedGlobalStrings.unbegrenzt + ")";
            }

            return result;
        }
    }
}
