using System.Collections.Generic;
using System.Linq;

namespace CysaVik
{
    /// <summary>
    /// The folders the watcher has read in full once. Mails that stood in a folder before it was
    /// first read are recorded as known, not processed.
    /// </summary>
    public class FullyReadFolders
    {
        public const string cFileName = "FullyReadFolders.json";

        public List<string> Items { get; set; } = new List<string>();

        public static FullyReadFolders Load()
        {
            new Serializer(AppData.GetAppDataPath(cFileName)).Load(out FullyReadFolders fullyReadFolders);
            return fullyReadFolders ?? new FullyReadFolders();
        }

        public void Save()
        {
            new Serializer(AppData.GetAppDataPath(cFileName)).Save(this);
        }

        /// <summary>
        /// Keeps only the folders that an active profile still watches, itself or as a subfolder of
        /// a checked folder; a folder watched again later is then read in full once more.
        /// </summary>
        public void Remove(List<(bool Active, List<string> checkedFoldersList, bool includingSubFolders)> folderInfos)
        {
            bool GetIsWatched(string folderPath)
            {
                return folderInfos.Where(f => f.Active).Any(f => f.checkedFoldersList.Any(c =>
                    string.Equals(c, folderPath, System.StringComparison.OrdinalIgnoreCase) ||
                    (f.includingSubFolders && folderPath.StartsWith(c.TrimEnd('\\') + "\\", System.StringComparison.OrdinalIgnoreCase))));
            }

            Items = Items.Where(GetIsWatched).ToList();
        }
    }
}
