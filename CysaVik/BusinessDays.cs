/*
 * Models a weekly schedule as seven day entries, each holding a list of hour ranges, and answers
 * whether the current moment is processing time. BusinessDays asks every day entry. Each entry
 * first compares its own DayOfWeek with today's local weekday from DateTime.Now, and only then
 * asks its hours, so only entries set to today's weekday can return true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaVik
{
    public class BusinessDay
    {
        public DayOfWeek DayOfWeek { get; set; } = DayOfWeek.Monday;
        public List<BusinessHour> Hours { get; set; } = new List<BusinessHour>();

        /// <summary>
        /// False when Hours is empty, since Any over an empty list is false.
        /// </summary>
        public bool GetIsValidProcessingTime()
        {
            return DayOfWeek == DateTime.Now.DayOfWeek
                   && Hours.Any(h => h.GetIsValidProcessingTime());
        }
    }

    public class BusinessDays
    {
        public BusinessDay Monday { get; set; } = new BusinessDay() { DayOfWeek = DayOfWeek.Monday };
        public BusinessDay Tuesday { get; set; } = new BusinessDay() { DayOfWeek = DayOfWeek.Tuesday };
        public BusinessDay Wednesday { get; set; } = new BusinessDay() { DayOfWeek = DayOfWeek.Wednesday };
        public BusinessDay Thursday { get; set; } = new BusinessDay() { DayOfWeek = DayOfWeek.Thursday };
        public BusinessDay Friday { get; set; } = new BusinessDay() { DayOfWeek = DayOfWeek.Friday };
        public BusinessDay Saturday { get; set; } = new BusinessDay() { DayOfWeek = DayOfWeek.Saturday };
        public BusinessDay Sunday { get; set; } = new BusinessDay() { DayOfWeek = DayOfWeek.Sunday };

        public bool GetIsValidProcessingTime()
        {
            return new[] { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }.Any(d => d.GetIsValidProcessingTime());
        }

        /// <summary>
        /// Maps a weekday to the property of the same name, not to the entry whose DayOfWeek field
        /// matches.
        /// </summary>
        public BusinessDay GetBusinessDayByDayOfWeek(DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Monday:
                    return Monday;
                case DayOfWeek.Tuesday:
                    return Tuesday;
                case DayOfWeek.Wednesday:
                    return Wednesday;
                case DayOfWeek.Thursday:
                    return Thursday;
                case DayOfWeek.Friday:
                    return Friday;
                case DayOfWeek.Saturday:
                    return Saturday;
                case DayOfWeek.Sunday:
                    return Sunday;
                // Reached only for values outside the seven defined DayOfWeek members, such as an
                // integer cast to the enum.
                default:
                    return null;
            }
        }
    }
}
