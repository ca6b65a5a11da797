/*
 * Tests OptionsBusinessHours' processing window. The helper opens today's weekday for one day from
 * cDateForLimitProcessingWindow. With that, a holiday on today's date in the current year closes
 * processing, and a holiday in last year does not. Clearing today's hours also closes it, and
 * turning LimitProcessingWindow off opens it again.
 */
using System;
using CysaVik;
using CysaVik.Classes.Options;
using Xunit;

namespace Tests
{
    public class BusinessHoursTests
    {
        private static OptionsBusinessHours GetOpenAllDayToday()
        {
            var businessHours = new OptionsBusinessHours { LimitProcessingWindow = true };
            // From and To are one day apart on the reference date, so the test expects any time of
            // today to fall inside.
            businessHours.ProcessingDays.GetBusinessDayByDayOfWeek(DateTime.Today.DayOfWeek).Hours.Add(new BusinessHour
            {
                From = OptionsProcessing.cDateForLimitProcessingWindow,
                To = OptionsProcessing.cDateForLimitProcessingWindow.AddDays(1)
            });
            return businessHours;
        }

        [Fact]
        public void ProcessingHoursHoldTodayUnlessTodayIsAHoliday()
        {
            var businessHours = GetOpenAllDayToday();
            Assert.True(businessHours.GetIsWithinProcessingHours());

            var holidays = new Holidays { Year = DateTime.Today.Year };
            holidays.Items.Add(new Holiday { Month = DateTime.Today.Month, Day = DateTime.Today.Day, Name = "Today" });
            // The holiday matches today's month, day and year, so today counts as a holiday.
            businessHours.AddOrUpdate(holidays);

            Assert.True(businessHours.GetTodayIsHoliday());
            Assert.False(businessHours.GetIsWithinProcessingHours());
            // Business hours are not observed, so a holiday does not close them.
            Assert.True(businessHours.GetIsWithinBusinessHours());
        }

        [Fact]
        public void ADayWithoutHoursIsClosedAndHolidaysOfAnotherYearDoNotCount()
        {
            var businessHours = GetOpenAllDayToday();
            var otherYear = new Holidays { Year = DateTime.Today.Year - 1 };
            otherYear.Items.Add(new Holiday { Month = DateTime.Today.Month, Day = DateTime.Today.Day });
            businessHours.AddOrUpdate(otherYear);
            Assert.True(businessHours.GetIsWithinProcessingHours());

            businessHours.ProcessingDays.GetBusinessDayByDayOfWeek(DateTime.Today.DayOfWeek).Hours.Clear();
            // With the window limited, a day that has no hours is closed.
            Assert.False(businessHours.GetIsWithinProcessingHours());
            businessHours.LimitProcessingWindow = false;
            // With the window not limited, the missing hours no longer matter.
            Assert.True(businessHours.GetIsWithinProcessingHours());
        }
    }
}
