/*
 * Backup settings with defaults: backups on, every 4 hours, at most 50 kept, in the directory
 * AppData.GetDefaultBackupDirectory returns when each instance is built.
 */
namespace CysaVik.Classes.Options
{
    public class OptionsBackup
    {
        public bool CreateBackups { get; set; } = true;
        public bool BackupAfterProfileChanges { get; set; }
        public bool BackupEveryXHours { get; set; } = true;
        public int HourlyInterval { get; set; } = 4;
        public string BackupDirectory { get; set; } = AppData.GetDefaultBackupDirectory();
        public int MaxNumberOfBackups { get; set; } = 50;
    }
}
