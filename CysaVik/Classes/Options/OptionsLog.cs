/*
 * Log settings with defaults: SafekeepingPeriod 30, at most 25000 entries shown, recipient not
 * shown.
 */
namespace CysaVik.Classes.Options
{
    public class OptionsLog
    {
        public int SafekeepingPeriod { get; set; } = 30;
        public int MaxNumberOfLogEntriesDisplayed { get; set; } = 25000;
        public bool ShowRecipient { get; set; } = false;
    }
}
