using System;
using System.Collections.Generic;
using CysaVik.Classes;
using CysaVik.Classes.CSV;
using System.Web;

namespace CysaVik
{
    /// <summary>
    /// Provides filtering according read status of email.
    /// </summary>
    public class EmailReadStatusFilter
    {
        /// <summary>
        /// Defines all possible read statusses.
        /// </summary>
        public enum StatusTypes
        {
            /// <summary>
            /// None is the enum's zero value, so it is the default of StatusType.
            /// </summary>
            None,
            Read,
            Unread
        }


        /// <summary>
        /// Gets or sets the status type.
        /// </summary>
        /// <value>The status type.</value>
        public StatusTypes StatusType { get; set; }

        /// <summary>
        /// Gets the name of the filter in its localized representation.
        /// </summary>
        /// <param name="filterType">Filter type.</param>
        /// <returns></returns>
        public static string GetStatusTypeName(StatusTypes filterType)
        {
            // Values outside the enum, such as a cast int, return an empty string.
            switch (filterType)
            {
                case StatusTypes.None:
                    return SharedGlobalStrings.NichtAusgewertet;

                case StatusTypes.Read:
                    return SharedGlobalStrings.Gelesen;

                case StatusTypes.Unread:
                    return SharedGlobalStrings.Ungelesen;
            }
            return "";
        }

        #region Export/Import

        /// <summary>
        /// Adds values for CSV export of profiles.
        /// </summary>
        /// <param name="dictValues">Destination dictionary.</param>
        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues)
        {
            // Compares against a fresh instance so only non-default values are exported. The value
            // is written as the enum integer, e.g. Unread gives "2", so reordering the members
            // changes the meaning of exported data. Add throws if the key is already present.
            var basic = new EmailReadStatusFilter();
            if (!StatusType.Equals(basic.StatusType))
                dictValues.Add(ColumnInfo.ProfileProperties.FilterEmailReadStatus, ((int)StatusType).ToString());
        }

        #endregion
    }
}
