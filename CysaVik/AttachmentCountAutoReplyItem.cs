/*
 * An automatic-reply setting triggered by attachment count, inheriting the reply options of
 * AutoReplyItem and adding a nested filter that decides whether a count is wrong.
 * AddValuesForCSVExport writes only the settings that differ from a freshly constructed instance,
 * under its own attachment-count column keys rather than the success keys used by the base class.
 */
using System;
using System.Collections.Generic;

using CysaVik.Classes.CSV;

namespace CysaVik
{
    public class AttachmentCountAutoReplyItem : AutoReplyItem
    {
        /// <summary>
        /// Starts non-null; this nested AttachmentCountFilter is a different type from the
        /// top-level class of the same name.
        /// </summary>
        public AttachmentCountFilter Filter { get; set; } = new AttachmentCountFilter();

        public class AttachmentCountFilter
        {
            /// <summary>
            /// A new filter has LowerThan (value 0) and Value 1, so by default it flags messages
            /// with no attachments.
            /// </summary>
            public enum ComparisonOperators
            {
                LowerThan,
                NotEqualTo,
                GreaterThan
            }

            public ComparisonOperators Operator { get; set; }
            public int Value { get; set; } = 1;

            public static string GetOperatorName(ComparisonOperators compOperator)
            {
                switch (compOperator)
                {
                    case ComparisonOperators.LowerThan:
                        return SharedGlobalStrings.KleinerAls;
                    case ComparisonOperators.NotEqualTo:
                        return SharedGlobalStrings.ungleich;
                    case ComparisonOperators.GreaterThan:
                        return SharedGlobalStrings.GrößerAls;
                    default:
                        // Unknown operator values get an empty name.
                        return "";
                }
            }

            /// <summary>
            /// Returns true when the count breaks the rule; for example, with NotEqualTo and Value
            /// 2, a count of 1 gives true and 2 gives false.
            /// </summary>
            public bool GetIsIncorrectAttachmentCount(int attachmentCount)
            {
                switch(Operator)
                {
                    case ComparisonOperators.LowerThan:
                        return attachmentCount < Value;
                    case ComparisonOperators.NotEqualTo:
                        return attachmentCount != Value;
                    case ComparisonOperators.GreaterThan:
                        return attachmentCount > Value;
                    default:
                        // An unknown operator never marks a count as incorrect.
                        return false;
                }
            }
        }

        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues)
        {
            // The fresh instance supplies the defaults; a setting equal to its default is left
            // out, so an importer has to assume the same defaults.
            var d = new AttachmentCountAutoReplyItem();

            if (!this.Filter.Operator.Equals(d.Filter.Operator))
            {
                // The enum goes out as its integer, so reordering its members changes what
                // exported numbers mean. Dictionary.Add throws if a key is already present.
                dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountOperator, ((int)this.Filter.Operator) + "");
            }

            if (!this.Filter.Value.Equals(d.Filter.Value))
            {
                dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountValue, this.Filter.Value + "");
            }

            if (!this.Active.Equals(d.Active))
            {
                dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountActive, Importer.GetBoolAsString(this.Active));
            }

            if (!this.SendUnsigned.Equals(d.SendUnsigned))
            {
                dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountSendUnsigned, Importer.GetBoolAsString(this.SendUnsigned));
            }

            // A null Text differs from the default empty string and is added with a null value.
            if (!string.Equals(this.Text, d.Text))
            {
                dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountText, this.Text);
            }

            if (!string.Equals(this.TextOutsideBH, d.TextOutsideBH))
            {
                dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountTextOutsideBH, this.TextOutsideBH);
            }

            if (!this.Account.Equals(d.Account))
            {
                dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountAccount, ((int)this.Account) + "");
            }

            if (!this.ForceHTMLFormat.Equals(d.ForceHTMLFormat))
            {
                dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountForceHTMLFormat, Importer.GetBoolAsString(this.ForceHTMLFormat));
            }

            if (!this.RemoveRepliedStatus.Equals(d.RemoveRepliedStatus))
            {
                dictValues.Add(ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountRemoveRepliedStatus, Importer.GetBoolAsString(this.RemoveRepliedStatus));
            }
        }
    }
}
