using System.Collections.Generic;
using CysaVik.Classes.CSV;

namespace CysaVik
{
    /// <summary>
    /// The Outlook folders a profile watches, each as a path starting with "\\".
    /// </summary>
    public class FolderManager : IAddValuesForCSVExport
    {
        public List<string> CheckedFoldersList { get; set; } = new List<string>();
        public bool IncludingSubFolders { get; set; }

        /// <summary>
        /// The folders in list order, separated by "; ".
        /// </summary>
        public string GetEmailFoldersAsString()
        {
            return string.Join("; ", CheckedFoldersList);
        }

        /// <summary>
        /// Folders are joined by ";", the separator the importer splits on.
        /// </summary>
        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues)
        {
            var defaults = new FolderManager();
            if (CheckedFoldersList.Count > 0)
                dictValues.Add(ColumnInfo.ProfileProperties.FolderMonitoredFolders, string.Join(";", CheckedFoldersList));
            if (!IncludingSubFolders.Equals(defaults.IncludingSubFolders))
                dictValues.Add(ColumnInfo.ProfileProperties.FolderIncludingSubFolders, Importer.GetBoolAsString(IncludingSubFolders));
        }
    }
}
