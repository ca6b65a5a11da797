/*
 * Saves a CatchUpInfo limited to January 2026 and loads it back. IsValidDate must accept both end
 * dates, reject one second past DateTo and the day before DateFrom, and accept any date once
 * LimitPeriod is off. TestEnvironment.Init runs before each test.
 */
using System;
using System.Collections.Generic;
using CysaVik;
using Xunit;

namespace Tests
{
    public class CatchUpInfoTests
    {
        public CatchUpInfoTests()
        {
            TestEnvironment.Init();
        }

        [Fact]
        public void ASavedPeriodLimitsTheDatesThatAreCaughtUp()
        {
            new CatchUpInfo
            {
                ProfileIDs = new List<int> { 3 },
                LimitPeriod = true,
                DateFrom = new DateTime(2026, 1, 1),
                DateTo = new DateTime(2026, 1, 31)
            }.Save();

            var info = CatchUpInfo.Load();

            Assert.Equal(new[] { 3 }, info.ProfileIDs);
            Assert.True(info.IsValidDate(new DateTime(2026, 1, 1)));
            Assert.True(info.IsValidDate(new DateTime(2026, 1, 31)));
            Assert.False(info.IsValidDate(new DateTime(2026, 1, 31, 0, 0, 1)));
            Assert.False(info.IsValidDate(new DateTime(2025, 12, 31)));

            info.LimitPeriod = false;
            Assert.True(info.IsValidDate(new DateTime(2020, 5, 5)));
        }
    }
}
