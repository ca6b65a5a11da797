/*
 * Settings for a recurring report: an interval with a weekday, a day of month and a time, an
 * account and recipients, and the past period the report covers. GetStartDate and GetEndDate turn
 * Period and PeriodDays into an inclusive range counted back from a given day. The GetDescription
 * overloads and GetDayOfMonthAsString produce localized texts for these choices.
 */
using System;
using System.Net.Mail;

namespace CysaVik.Classes.Options
{
    public class OptionsReport
    {
        /// <summary>
        /// Allgemeine intervalle 
        /// </summary>
        public enum Intervals
        {
            Day,
            Week,
            Month,
        }

        /// <summary>
        /// Bestimmte Auswahlmöglichkeiten für den Interval Tag. Weitere können bei Bedarf hinzugefügt
        /// werden. Andere intervalle als pauschale Kalendertage z.B. Business Days müssen jedoch
        /// sauber programmiert werden.
        /// </summary>
        public enum Periods
        {
            PreviousDay,
            PreviousWeek,
            PreviousMonth,
            LastXDays,
            FirstOfMonthUntilNow,
        }

        public enum Accounts
        {
            Standard,
            Notification,
        }

        public bool SendReport { get; set; }

        public Intervals Interval { get; set; } = Intervals.Week;

        public DayOfWeek IntervalDayOfWeek { get; set; } = DayOfWeek.Monday;
        public int IntervalDayOfMonth { get; set; } = 1;

        public DateTime IntervalTime { get; set; } = new DateTime(2000, 1, 1, 8, 0, 0);
        public Accounts Account { get; set; }
        public string Recipients { get; set; } = "";

        public Periods Period { get; set; } = Periods.LastXDays;
        /// <summary>
        /// Read only by the LastXDays period, as the number of days subtracted from the current
        /// date.
        /// </summary>
        public int PeriodDays { get; set; } = 7;

        /// <summary>
        /// Returns the first moment of the period. PreviousMonth and FirstOfMonthUntilNow build new
        /// dates at midnight, while the other cases keep currentDate's time of day. A Period
        /// outside the enum leaves DateTime.MinValue.
        /// </summary>
        public DateTime GetStartDate(DateTime currentDate)
        {
            var start = DateTime.MinValue;

            switch (Period)
            {
                case Periods.PreviousDay:
                    start = currentDate.AddDays(-1);
                    break;
                case Periods.PreviousWeek:
                    // Walks back to the Monday of the current week and then one week further. From
                    // a Wednesday that is two steps to Monday and then the Monday before it; on a
                    // Monday the loop doesn't run.
                    start = currentDate;
                    while (start.DayOfWeek != DayOfWeek.Monday) start = start.AddDays(-1);
                    start = start.AddDays(-7);
                    break;
                case Periods.PreviousMonth:
                    var previousMonth = currentDate.AddMonths(-1);
                    start = new DateTime(previousMonth.Year, previousMonth.Month, 1);
                    break;
                case Periods.LastXDays:
                    // With the default 7 and a midnight input, start is seven days earlier, so
                    // together with the end of today the range spans eight calendar days. With
                    // PeriodDays 0 the range starts on currentDate itself.
                    start = currentDate.AddDays(-PeriodDays);
                    break;
                case Periods.FirstOfMonthUntilNow:
                    start = new DateTime(currentDate.Year, currentDate.Month, 1);
                    break;
            }

            return start;
        }

        /// <summary>
        /// Returns the last moment of the period: each case picks the final day, and the shared
        /// step after the switch moves that day to one millisecond before the next day.
        /// </summary>
        public DateTime GetEndDate(DateTime currentDate)
        {
            var end = DateTime.MaxValue;

            switch (Period)
            {
                case Periods.PreviousDay:
                    end = currentDate.AddDays(-1);
                    break;
                case Periods.PreviousWeek:
                    // The Monday of the current week minus one day is the Sunday that closes the
                    // previous week, which pairs with the Monday GetStartDate picks.
                    end = currentDate;
                    while (end.DayOfWeek != DayOfWeek.Monday) end = end.AddDays(-1);
                    end = end.AddDays(-1);
                    break;
                case Periods.PreviousMonth:
                    var previousMonth = currentDate.AddMonths(-1);
                    // The last day comes from DaysInMonth, so 28-, 29- and 30-day months come out
                    // right. AddMonths is used only for its year and month, so its clamping of day
                    // numbers has no effect here.
                    end = new DateTime(previousMonth.Year, previousMonth.Month, DateTime.DaysInMonth(previousMonth.Year, previousMonth.Month));
                    break;
                case Periods.LastXDays:
                    end = currentDate;
                    break;
                case Periods.FirstOfMonthUntilNow:
                    end = currentDate;
                    break;
            }

            // For a midnight end day this gives 23:59:59.999 of that day, so the whole day is
            // included. If the end carries a time of day, the bound lands one day after that time,
            // minus 1 ms.
            end = end.AddDays(1).AddMilliseconds(-1);

            return end;
        }

        /// <summary>
        /// Each GetDescription overload maps an enum value to its text in SharedGlobalStrings and
        /// returns an empty string for a value that has no case.
        /// </summary>
        public static string GetDescription(Intervals interval)
        {
            string description = "";

            switch (interval)
            {
                case Intervals.Day:
                    description = SharedGlobalStrings.Tag;
                    break;
                case Intervals.Week:
                    description = SharedGlobalStrings.Woche;
                    break;
                case Intervals.Month:
                    description = SharedGlobalStrings.Monat;
                    break;
            }

            return description;
        }

        public static string GetDescription(DayOfWeek dayOfWeek)
        {
            string description = "";

            switch (dayOfWeek)
            {
                case DayOfWeek.Sunday:
                    description = SharedGlobalStrings.So;
                    break;
                case DayOfWeek.Monday:
                    description = SharedGlobalStrings.Mo;
                    break;
                case DayOfWeek.Tuesday:
                    description = SharedGlobalStrings.Di;
                    break;
                case DayOfWeek.Wednesday:
                    description = SharedGlobalStrings.Mi;
                    break;
                case DayOfWeek.Thursday:
                    description = SharedGlobalStrings.Do;
                    break;
                case DayOfWeek.Friday:
                    description = SharedGlobalStrings.Fr;
                    break;
                case DayOfWeek.Saturday:
                    description = SharedGlobalStrings.Sa;
                    break;
            }

            return description;
        }

        public static string GetDescription(Periods period)
        {
            string description = "";

            switch (period)
            {
                case Periods.PreviousDay:
                    description = SharedGlobalStrings.Vortag;
                    break;
                case Periods.PreviousWeek:
                    description = SharedGlobalStrings.Vorwoche;
                    break;
                case Periods.PreviousMonth:
                    description = SharedGlobalStrings.Vormonat;
                    break;
                case Periods.LastXDays:
                    description = SharedGlobalStrings.LetzteXTage;
                    break;
                case Periods.FirstOfMonthUntilNow:
                    description = SharedGlobalStrings.VomErstenDesMonatsBisHeute;
                    break;
            }

            return description;
        }

        /// <summary>
        /// German gives "5.", and English gives suffixes such as 1st, 2nd and 3rd. The dayOfMonth % 100
        /// check turns 11, 12, 13 and 111 into th forms, and zero and negatives come back as plain
        /// numbers.
        /// </summary>
        public static string GetDayOfMonthAsString(int dayOfMonth)
        {
            // Compares with the exact value "Deutsch" that GetSystemLanguage sets. Any other
            // language value gets English ordinals, for example 21 gives 21st, 22 gives 22nd, 23
            // gives 23rd and 4 gives 4th.
            if (CysaVik.Options.Instance.General.Language == "Deutsch") return dayOfMonth.ToString() + ".";

            if (dayOfMonth <= 0) return dayOfMonth.ToString();
            switch (dayOfMonth % 10)
            {
                case 1:
                    if (dayOfMonth % 100 == 11) return dayOfMonth.ToString() + "th";
                    return dayOfMonth.ToString() + "st";
                case 2:
                    if (dayOfMonth % 100 == 12) return dayOfMonth.ToString() + "th";
                    return dayOfMonth.ToString() + "nd";
                case 3:
                    if (dayOfMonth % 100 == 13) return dayOfMonth.ToString() + "th";
                    return dayOfMonth.ToString() + "rd";
                default: return dayOfMonth.ToString() + "th";
            }
        }
    }
}
