/*
 * Settings of one automatic reply: activation, texts for inside and outside BH, business day
 * source, sending account and format flags. AddValuesForCSVExport writes only non-default values,
 * and only when called with the Success notification type. Static helpers map the enums to
 * localized descriptions.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using CysaVik.Classes.CSV;

namespace CysaVik
{
    public class AutoReplyItem
    {
        public bool Active { get; set; }
        public TaskDataNotify.NotificationTypes Type { get; set; }
        public string Text { get; set; } = "";
        public string TextOutsideBH { get; set; } = "";

        public enum BusinessDaySources
        {
            Default,
            Custom
        }
        
        /// <summary>
        /// Defaults to Default, the first member.
        /// </summary>
        public BusinessDaySources BusinessDaySource { get; set; }
        /// <summary>
        /// Starts non-null, so callers can read it without a check.
        /// </summary>
        public BusinessDays BusinessDays { get; set; } = new BusinessDays();
        public bool SendUnsigned { get; set; }
        public bool SendUsingRecipientsAccount { get; set; }
        
        public enum Accounts
        {
            IXDEVODefaultAccount,
            RecipientsAccount,
            OutlookDefaultAccount,
        }
        
        /// <summary>
        /// Defaults to IXDEVODefaultAccount, value 0.
        /// </summary>
        public Accounts Account { get; set; }
        public bool ForceHTMLFormat { get; set; }
        public bool RemoveRepliedStatus { get; set; }

        /// <summary>
        /// Exports Active, SendUnsigned, Text, TextOutsideBH, Account, ForceHTMLFormat and
        /// RemoveRepliedStatus, each compared with a new instance's default.
        /// </summary>
        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues, TaskDataNotify.NotificationTypes notificationType)
        {
            var d = new AutoReplyItem();

            // The notification type comes from the argument, not from the Type property; any other
            // type adds nothing.
            if(notificationType == TaskDataNotify.NotificationTypes.Success)
            {
                if(!this.Active.Equals(d.Active))
                {
                    dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnSuccessActive, Importer.GetBoolAsString(this.Active));
                }

                if(!this.SendUnsigned.Equals(d.SendUnsigned))
                {
                    dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnSuccessSendUnsigned, Importer.GetBoolAsString(this.SendUnsigned));
                }

                if (!string.Equals(this.Text, d.Text))
                {
                    dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnSuccessText, this.Text);
                }

                if (!string.Equals(this.TextOutsideBH, d.TextOutsideBH))
                {
                    dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnSuccessTextOutsideBH, this.TextOutsideBH);
                }

                if (!this.Account.Equals(d.Account))
                {
                    // Written as the enum's integer, so member order matters for exported data.
                    dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnSuccessAccount, ((int)this.Account) + "");
                }

                if (!this.ForceHTMLFormat.Equals(d.ForceHTMLFormat))
                {
                    dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnSuccessForceHTMLFormat, Importer.GetBoolAsString(this.ForceHTMLFormat));
                }

                if (!this.RemoveRepliedStatus.Equals(d.RemoveRepliedStatus))
                {
                    dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnSuccessRemoveRepliedStatus, Importer.GetBoolAsString(this.RemoveRepliedStatus));
                }
            }
        }

        public static string GetAccountDescription(Accounts account)
        {
            switch (account)
            {
                case Accounts.IXDEVODefaultAccount:
                    return SharedGlobalStrings.MitDemIXDEVOStandardKonto;
                case Accounts.RecipientsAccount:
                    return SharedGlobalStrings.MitDemEmpfängerkonto;
                case Accounts.OutlookDefaultAccount:
                    return SharedGlobalStrings.MitDemOutlookStandardKonto;
                // Unknown values give an empty description.
                default:
                    return "";
            }
        }

        public static string GetBusinessDaySourceDescription(BusinessDaySources businessDaySource)
        {
            switch (businessDaySource)
            {
                case BusinessDaySources.Default:
                    return SharedGlobalStrings.StandardGeschäftszeiten;
                case BusinessDaySources.Custom:
                    return SharedGlobalStrings.IndividuelleGeschäftszeiten;
                default:
                    return "";
            }
        }
    }
}
