/*
 * Holds a file size condition (lower than, greater than or between) and exports it as profile CSV
 * values, writing only the values that differ from a fresh instance.
 */
using System.Collections.Generic;
using CysaVik.Classes.CSV;

namespace CysaVik
{
    /// <summary>
    /// Size condition on attachments; Value2 is the second bound for Between.
    /// </summary>
    public class FileSizeFilter
    {
        /// <summary>
        /// The members are implicitly numbered 0 to 3 and exported as these numbers, so their order
        /// is part of the CSV format.
        /// </summary>
        public enum ComparisonOperators
        {
            None,
            LowerThan,
            GreaterThan,
            Between
        }

        public ComparisonOperators Operator { get; set; }
        public FileSizeValue Value1 { get; set; } = new FileSizeValue();
        public FileSizeValue Value2 { get; set; } = new FileSizeValue();

        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues)
        {
            // Only values that differ from a fresh instance are exported; enums as their number.
            var defaults = new FileSizeFilter();

            if (!Operator.Equals(defaults.Operator))
                dictValues.Add(ColumnInfo.ProfileProperties.FilterFileSizeOperator, ((int)Operator).ToString());
            // Each FileSizeValue defaults to 0 KB, so a KB unit is never written; e.g. Between 10
            // KB and 5 MB exports Operator "3", Value1Value "10", Value2Unit "2" and Value2Value
            // "5".
            if (!Value1.Unit.Equals(defaults.Value1.Unit))
                dictValues.Add(ColumnInfo.ProfileProperties.FilterFileSizeValue1Unit, ((int)Value1.Unit).ToString());
            if (!Value1.Value.Equals(defaults.Value1.Value))
                dictValues.Add(ColumnInfo.ProfileProperties.FilterFileSizeValue1Value, Value1.Value.ToString());
            if (!Value2.Unit.Equals(defaults.Value2.Unit))
                dictValues.Add(ColumnInfo.ProfileProperties.FilterFileSizeValue2Unit, ((int)Value2.Unit).ToString());
            if (!Value2.Value.Equals(defaults.Value2.Value))
                dictValues.Add(ColumnInfo.ProfileProperties.FilterFileSizeValue2Value, Value2.Value.ToString());
        }
    }
}
