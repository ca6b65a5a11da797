using System;
using System.Collections.Generic;
using CysaVik.Classes.CSV;

namespace CysaVik
{
    /// <summary>
    /// Filters by the sender's address type as Outlook reports it ("EX" or "SMTP").
    /// </summary>
    public class SenderEmailTypeFilter
    {
        /// <summary>
        /// The numeric values are written to CSV, so members must not be reordered.
        /// </summary>
        public enum FilterTypes
        {
            None,
            EX,
            SMTP
        }

        public FilterTypes FilterType { get; set; }

        /// <summary>
        /// None accepts every sender; otherwise the type must equal the member name, ignoring case.
        /// </summary>
        public bool GetIsValid(string senderEmailType)
        {
            return FilterType == FilterTypes.None || string.Equals(senderEmailType, FilterType.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues)
        {
            if (!FilterType.Equals(new SenderEmailTypeFilter().FilterType))
                dictValues.Add(ColumnInfo.ProfileProperties.FilterSenderEmailType, ((int)FilterType).ToString());
        }
    }
}
