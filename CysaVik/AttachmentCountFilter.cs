/*
 * A message filter on attachment count with five operators, two bounds and localized operator
 * names. AddValuesForCSVExport exports only the fields that differ from a new instance, whose
 * defaults are None, 0 and 2.
 */
using System;
using System.Collections.Generic;

using CysaVik.Classes.CSV;

namespace CysaVik
{
    public class AttachmentCountFilter
    {
        public enum ComparisonOperators
        {
            /// <summary>
            /// None is the default, shown by GetOperatorName as not evaluated.
            /// </summary>
            None,
            LowerThan,
            Exactly,
            GreaterThan,
            Between
        }

        public ComparisonOperators Operator { get; set; }
        public int Value1 { get; set; }
        /// <summary>
        /// Only Value2 has a non-zero default, so a Value2 of 0 is exported while 2 is not.
        /// </summary>
        public int Value2 { get; set; } = 2;

        public static string GetOperatorName(ComparisonOperators compOperator)
        {
            switch (compOperator)
            {
                case ComparisonOperators.None:
                    return SharedGlobalStrings.NichtAusgewertet;
                case ComparisonOperators.LowerThan:
                    return SharedGlobalStrings.IstKleinerAls;
                case ComparisonOperators.Exactly:
                    return SharedGlobalStrings.IstGenau;
                case ComparisonOperators.GreaterThan:
                    return SharedGlobalStrings.IstGrößerAls;
                case ComparisonOperators.Between:
                    return SharedGlobalStrings.LiegtZwischen;
                default:
                    return "";
            }
        }

        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues)
        {
            var d = new AttachmentCountFilter();

            if (!this.Operator.Equals(d.Operator))
            {
                // Stored as the enum's integer, so member order matters for exported data.
                dictValues.Add(ColumnInfo.ProfileProperties.FilterAttachmentCountOperator, ((int)this.Operator) + "");
            }

            if (!this.Value1.Equals(d.Value1))
            {
                dictValues.Add(ColumnInfo.ProfileProperties.FilterAttachmentCountValue1, this.Value1 + "");
            }

            if (!this.Value2.Equals(d.Value2))
            {
                dictValues.Add(ColumnInfo.ProfileProperties.FilterAttachmentCountValue2, this.Value2 + "");
            }
        }
    }
}
