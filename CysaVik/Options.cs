/*
 * Holds all application settings as one shared instance, grouped into section objects, read
 * through Serializer from Options.json under the app data path. Load falls back to defaults when
 * nothing is read, raises log retention to at least 30, and runs a one-time move of the old
 * processing window into business hours, marked by Upgraded. Reload swaps freshly loaded sections
 * into Instance, and Save writes this object back and refreshes registry values through
 * General.UpdateRegistry.
 */
using CysaVik.Classes.Options;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace CysaVik
{
    public class Options
    {
        private const string cFileName = "Options.json";
        /// <summary>
        /// Created by Load the first time the type is used; Reload later replaces its sections
        /// rather than the object, so held references to Instance stay valid.
        /// </summary>
        public static readonly Options Instance = Load();

        public OptionsGeneral General { get; set; }
        public OptionsOutlook Outlook { get; set; }
        public OptionsFilter Filter { get; set; }
        public OptionsLog Log { get; set; }
        public OptionsNotifications Notifications { get; set; }
        public OptionsReport Report { get; set; }
        public OptionsProcessing Processing { get; set; }
        public OptionsBackup Backup { get; set; }
        public OptionsBusinessHours BusinessHours { get; set; }
        public OptionsPresets Presets { get; set; }
        public OptionsOther Other { get; set; }

        private Options()
        {
            General = new OptionsGeneral();
            Outlook = new OptionsOutlook();
            Filter = new OptionsFilter();
            Log = new OptionsLog();
            Notifications = new OptionsNotifications();
            Report = new OptionsReport();
            Processing = new OptionsProcessing();
            Backup = new OptionsBackup();
            BusinessHours = new OptionsBusinessHours();
            Presets = new OptionsPresets();
            Other = new OptionsOther();
        }
        public static CultureInfo GetCulture()
        {
            // Only the exact, case-sensitive value "Deutsch" selects de-DE; every other language
            // yields en-US.
            return new CultureInfo(Instance.General.Language.Equals("Deutsch") ? "de-DE" : "en-US");
        }
        public static Options Load()
        {
            new Serializer(AppData.GetAppDataPath(cFileName)).Load<Options>(out Options result);
            if (result == null)
                result = new Options();
            // For example, a stored period of 7 becomes 30.
            if (result.Log.SafekeepingPeriod < 30)
                result.Log.SafekeepingPeriod = 30;
            // Upgraded is set even when nothing was moved, so the migration runs at most once per
            // saved file.
            if (!result.BusinessHours.Upgraded)
            {
                if (result.Processing.LimitProcessingWindow)
                {
                    // Each listed weekday gets its hours replaced by one range; with Monday and
                    // Tuesday listed and 08:00 to 17:00, both days end up with exactly that single
                    // range.
                    result.Processing.ProcessWeekdays.ToList()
                        .ForEach(d => result.BusinessHours.ProcessingDays.GetBusinessDayByDayOfWeek(d).Hours =
                            new System.Collections.Generic.List<BusinessHour>()
                            {
                                new BusinessHour()
                                {
                                    From = result.Processing.ProcessFrom,
                                    To = result.Processing.ProcessTo
                                }
                            });
                    result.BusinessHours.LimitProcessingWindow = true;
                }
                result.BusinessHours.Upgraded = true;
            }
            // The registry is refreshed on load only when running as this executable.
            if (Application.ExecutablePath.EndsWith("AutomaticEmailProcessor.exe"))
            {
                result.General.UpdateRegistry();
            }
            return result;
        }

        public void Reload()
        {
            // Load repeats the defaults, minimum retention, migration and registry steps on a
            // separate object, whose sections are then copied in.
            var loaded = Load();
            Options.Instance.General = loaded.General;
            Options.Instance.Outlook = loaded.Outlook;
            Options.Instance.Filter = loaded.Filter;
            Options.Instance.Log = loaded.Log;
            Options.Instance.Notifications = loaded.Notifications;
            Options.Instance.Report = loaded.Report;
            Options.Instance.Processing = loaded.Processing;
            Options.Instance.Backup = loaded.Backup;
            Options.Instance.BusinessHours = loaded.BusinessHours;
            Options.Instance.Presets = loaded.Presets;
            Options.Instance.Other = loaded.Other;
        }

        public void Save()
        {
            new Serializer(AppData.GetAppDataPath(cFileName)).Save(this);
            General.UpdateRegistry();
        }
    }
}
