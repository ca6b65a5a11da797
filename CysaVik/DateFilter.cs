/*
 * Holds a date-range filter made of an operator and two bounds, and writes its settings into a CSV
 * export map. Export writes only the values that differ from a freshly constructed filter, so
 * unchanged defaults produce no columns.
 */
using System;
using System.Collections.Generic;

namespace CysaVik
{
    public class DateFilter
    {
        public enum ComparisonOperators { None, Between };

        /// <summary>
        /// The default range runs from 1 January to 31 December of the year in which the instance
        /// is created.
        /// </summary>
        public DateTime DateFrom { get; set; } = new DateTime(DateTime.Today.Year, 1, 1);
        public DateTime DateTo { get; set; } = new DateTime(DateTime.Today.Year, 12, 31);

        public ComparisonOperators Operator { get; set; }

        public static string GetOperatorName(ComparisonOperators compOperator)
        {
            switch (compOperator)
            {
                case ComparisonOperators.None:
                    return SharedGlobalStrings.NichtAusgewertet;

                case ComparisonOperators.Between:
                    return SharedGlobalStrings.LiegtZwischen;
            }

            // Any operator value outside the two cases yields an empty name.
            return "";
        }

        public void AddValuesForCSVExport(Dictionary<CysaVik.Classes.CSV.ColumnInfo.ProfileProperties, string> dictValues)
        {
            // A new instance provides the defaults to compare against. Because its dates use
            // today's year, a range saved in an earlier year now counts as changed and is
            // exported.
            DateFilter df = new DateFilter();

            if (!Operator.Equals(df.Operator))
            {
                // The operator is stored as its integer value, with None=0 and Between=1.
                // Dictionary.Add throws if the key is already in the map.
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.FilterDateOperator, ((int)Operator).ToString() ?? "");
            }

            if (!DateFrom.Equals(df.DateFrom))
            {
                // The "d" format is the current culture's short date, so the exported text depends
                // on the machine's locale.
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.FilterDateFrom, DateFrom.ToString("d"));
            }

            if (!DateTo.Equals(df.DateTo))
            {
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.FilterDateTo, DateTo.ToString("d"));
            }
        }
    }
}
