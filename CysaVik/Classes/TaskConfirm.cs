/*
 * Holds the settings of a confirmation task. For CSV export, it adds only the values that differ
 * from those of a freshly constructed instance, so an instance left at its defaults adds no
 * columns.
 */
using System.Collections.Generic;
using CysaVik.Classes.CSV;

namespace CysaVik.Classes
{
    public class TaskConfirm : Task, IAddValuesForCSVExport
    {
        public string URLPrefix { get; set; } = "";
        public string MandatoryPartOfResult { get; set; } = "";

        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues)
        {
            var defaults = new TaskConfirm();
            // Dictionary.Add throws if a key is already present, so this method must run at most
            // once per dictionary.
            if (!Active.Equals(defaults.Active)) {
                dictValues.Add(ColumnInfo.ProfileProperties.TaskConfirmActive, Importer.GetBoolAsString(Active));
            }
            if (!URLPrefix.Equals(defaults.URLPrefix)) {
                dictValues.Add(ColumnInfo.ProfileProperties.TaskConfirmURLPrefix, URLPrefix);
            }
            if (!MandatoryPartOfResult.Equals(defaults.MandatoryPartOfResult)) {
                dictValues.Add(ColumnInfo.ProfileProperties.TaskConfirmMandatoryPartOfResult, MandatoryPartOfResult);
            }
        }
    }
}
