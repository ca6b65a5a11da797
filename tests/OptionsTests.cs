/*
 * Checks how the shared Options object is saved as a JSON file in the app data directory and
 * loaded back. Each test changes the shared instance, saves it, then loads a separate copy to see
 * what reached the file: plain values round-trip, a broken file gives defaults and an error-log
 * entry, and loading raises a short log retention and moves the old processing window into
 * business hours. The constructor resets the test environment before every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CysaVik;
using CysaVik.Classes.Options;
using Xunit;

namespace Tests
{
    public class OptionsTests
    {
        public OptionsTests()
        {
            TestEnvironment.Init();
        }

        /// <summary>
        /// The file the tests overwrite with broken content.
        /// </summary>
        private static string OptionsPath => AppData.GetAppDataPath("Options.json");

        [Fact]
        public void SavedOptionsLoadBackAndReloadRefreshesTheSharedInstance()
        {
            // The app data directory must lie under the test root, so the saves below write only
            // there.
            Assert.StartsWith(TestEnvironment.Root, AppData.GetAppDataDirectory());
            Options.Instance.General.WorkingDir = "/tmp/work-a";
            Options.Instance.Processing.ProcessWeekdays = new HashSet<DayOfWeek> { DayOfWeek.Monday };
            Options.Instance.Save();

            // Changed after the save, so the loaded copy must still show the saved value. Reload
            // then brings the shared instance back in line with the file.
            Options.Instance.General.WorkingDir = "/tmp/changed";
            var loaded = Options.Load();
            Assert.Equal("/tmp/work-a", loaded.General.WorkingDir);
            Assert.Equal(DayOfWeek.Monday, Assert.Single(loaded.Processing.ProcessWeekdays));

            Options.Instance.Reload();
            Assert.Equal("/tmp/work-a", Options.Instance.General.WorkingDir);
        }

        [Fact]
        public void AnUnreadableSettingsFileLoadsAsDefaults()
        {
            Directory.CreateDirectory(AppData.GetAppDataDirectory());
            // Text that is not valid JSON.
            File.WriteAllText(OptionsPath, "{ this is not json");

            var loaded = Options.Load();

            Assert.NotNull(loaded.General);
            Assert.NotNull(loaded.BusinessHours);
            Assert.Equal(30, loaded.Log.SafekeepingPeriod);
            // The failed load is written to the error log file.
            Assert.True(File.Exists(AppData.GetAppDataPath(ErrorLog.cFileName)));
        }

        [Fact]
        public void LoadRaisesTheLogRetentionAndMovesTheOldProcessingWindowToBusinessHours()
        {
            // A retention of 10 is below 30 and is raised to 30 on load.
            Options.Instance.Log.SafekeepingPeriod = 10;
            Options.Instance.BusinessHours.Upgraded = false;
            Options.Instance.Processing.LimitProcessingWindow = true;
            Options.Instance.Processing.ProcessWeekdays = new HashSet<DayOfWeek> { DayOfWeek.Tuesday };
            // The old window is stored as hours on a fixed date: 8 to 12 on Tuesday. After
            // loading, Tuesday holds exactly that span and Monday holds none.
            Options.Instance.Processing.ProcessFrom = OptionsProcessing.cDateForLimitProcessingWindow.AddHours(8);
            Options.Instance.Processing.ProcessTo = OptionsProcessing.cDateForLimitProcessingWindow.AddHours(12);
            Options.Instance.Save();

            var loaded = Options.Load();

            Assert.Equal(30, loaded.Log.SafekeepingPeriod);
            Assert.True(loaded.BusinessHours.Upgraded);
            Assert.True(loaded.BusinessHours.LimitProcessingWindow);
            var hours = Assert.Single(loaded.BusinessHours.ProcessingDays.Tuesday.Hours);
            Assert.Equal(8, hours.From.Hour);
            Assert.Equal(12, hours.To.Hour);
            Assert.Empty(loaded.BusinessHours.ProcessingDays.Monday.Hours);
        }
    }
}
