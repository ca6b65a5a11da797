/*
 * Decides whether the current moment lies inside the processing window or inside business hours,
 * and keeps holiday lists by year. Each check has its own switch and returns true while that
 * switch is off. When the switch is on, the check asks the matching BusinessDays object and then
 * rules out today if the current year's holiday list marks it as a holiday.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaVik.Classes.Options
{
    public class OptionsBusinessHours
    {
        public bool LimitProcessingWindow { get; set; } = false;
        public bool ObserveBusinessHours { get; set; } = false;

        public BusinessDays ProcessingDays { get; set; } = new BusinessDays();
        public BusinessDays BusinessDays { get; set; } = new BusinessDays();

        public Holidays HolidayTemplate { get; set; } = new Holidays();
        public List<Holidays> Holidays { get; set; } = new List<Holidays>();

        public bool Upgraded { get; set; } = false;

        //----------------------------------------------------------------------------------------------------
        public void AddOrUpdate(Holidays holidays)
        {
            // Removing before adding keeps at most one entry per year for lists that come in
            // through here; the new entry ends up last.
            Holidays.RemoveAll(h => h.Year == holidays.Year);
            Holidays.Add(holidays);
        }

        //----------------------------------------------------------------------------------------------------
        public bool GetIsWithinProcessingHours()
        {
            if (!LimitProcessingWindow) return true;

            return ProcessingDays.GetIsValidProcessingTime() && !GetTodayIsHoliday();
        }

        //----------------------------------------------------------------------------------------------------
        public bool GetIsWithinBusinessHours()
        {
            if (!ObserveBusinessHours) return true;

            return BusinessDays.GetIsValidProcessingTime() && !GetTodayIsHoliday();
        }

        //----------------------------------------------------------------------------------------------------
        public bool GetTodayIsHoliday()
        {
            // Uses the local date. A year with no entry means no holiday, and if a year appears
            // twice the first entry wins.
            var holidays = Holidays.FirstOrDefault(h => h.Year == DateTime.Today.Year);

            return holidays == null ? false : holidays.GetTodayIsHoliday();
        }

        //----------------------------------------------------------------------------------------------------
        public bool TryGetHolidaysOfYear(int year, out Holidays holidays)
        {
            holidays = Holidays.FirstOrDefault(h => h.Year == year);

            return holidays != null;
        }
    }
}
