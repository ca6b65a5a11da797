using System.Collections.Generic;

namespace CysaVik.Classes.CSV
{
    /// <summary>
    /// A part of a profile that adds its settings, those differing from its defaults, to a CSV
    /// export.
    /// </summary>
    public interface IAddValuesForCSVExport
    {
        void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues);
    }
}
