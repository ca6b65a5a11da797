/*
 * Holds one profile's post-processing actions for a successfully processed e-mail as plain
 * settable properties and turns them into CSV export values. The processor sets ProfileId and the
 * embedded-message handling before the actions run, and the other properties are read and written
 * from outside this class. AddValuesForCSVExport compares each exported property with a freshly
 * constructed EmailManager and adds a column only where the two differ, so a profile left at its
 * defaults yields no e-mail columns. ForwardItems contributes its Active flag plus at most three
 * ForwardItem entries, each mapped to its own fixed set of columns.
 */
using System.Collections.Generic;
using CysaVik.Classes.CSV;

namespace CysaVik.Classes
{
    /// <summary>
    /// What a profile does with an e-mail after it was processed successfully: mark, categorize,
    /// prefix, move, copy, forward, redirect, and replace extracted attachments.
    /// </summary>
    public partial class EmailManager : IAddValuesForCSVExport
    {
        /// <summary>
        /// The export writes this enum as its integer value, so the order of the members decides
        /// what an exported number means.
        /// </summary>
        public enum ReceiptOptions
        {
            WithoutReceipt,
            WithReceipt
        }

        /// <summary>
        /// Set by the processor from the profile before the actions run.
        /// </summary>
        public int ProfileId { get; set; } = -1;
        /// <summary>
        /// Neither this nor ProfileId is written by AddValuesForCSVExport, so they do not travel
        /// through the CSV export.
        /// </summary>
        public Profile.EmbeddedMessageHandlings EmbeddedMessageHandling { get; set; } = Profile.EmbeddedMessageHandlings.TreatAsMessage;

        public bool MarkEmailAsRead { get; set; }
        public ReceiptOptions ReceiptOption { get; set; }
        public bool MarkEmailAsTask { get; set; }
        public bool AssignCategories { get; set; }
        public string CategoryNames { get; set; } = "";
        public bool AddSubjectPrefix { get; set; }
        public string SubjectPrefix { get; set; } = "";

        /// <summary>
        /// The Move and Copy groups each carry a destination, sub-directory text and three preview
        /// values; the preview defaults come from shared strings, so an export only contains a
        /// preview value once it differs from that default.
        /// </summary>
        public bool MoveEmail { get; set; }
        public bool MoveNoReprocessing { get; set; }
        public string MoveDestination { get; set; } = "";
        public string MoveSubDirs { get; set; } = "";
        public string MovePreviewSender { get; set; } = SharedGlobalStrings.MaxMustermann;
        public string MovePreviewRecipient { get; set; } = SharedGlobalStrings.MaxMustermannDe;
        public string MovePreviewSubject { get; set; } = SharedGlobalStrings.Betreff;

        public bool CopyEmail { get; set; }
        public string CopyDestination { get; set; } = "";
        public string CopySubDirs { get; set; } = "";
        public string CopyPreviewSender { get; set; } = SharedGlobalStrings.MaxMustermann;
        public string CopyPreviewRecipient { get; set; } = SharedGlobalStrings.MaxMustermannDe;
        public string CopyPreviewSubject { get; set; } = SharedGlobalStrings.Betreff;
        public string CopySubjectPrefix { get; set; } = "";
        public bool CopyMarkAsRead { get; set; }
        public bool CopyMarkAsTask { get; set; }
        public bool CopyAssignCategories { get; set; }
        public string CopyCategoryNames { get; set; } = "";
        public bool CopyRemoveDecryption { get; set; }

        /// <summary>
        /// Starts as an empty holder so the export can read Active and Items.Count directly;
        /// setting it to null would make AddValuesForCSVExport throw at the forward section.
        /// </summary>
        public ForwardItems ForwardItems { get; set; } = new ForwardItems();
        public bool RedirectEmail { get; set; }
        public string RedirectEmailTo { get; set; } = "";

        public bool ReplaceExtractedAttachments { get; set; }
        /// <summary>
        /// Days to wait before extracted attachments are replaced; 0 replaces them at once.
        /// </summary>
        public int ReplacementPostponement { get; set; }

        /// <summary>
        /// Only values that differ from a fresh instance are exported; the first three forward
        /// items fill the forward columns 1 to 3.
        /// </summary>
        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues)
        {
            // A fresh instance supplies the default for every comparison, so the defaults are
            // defined in one place: the property initializers above.
            var defaults = new EmailManager();

            // Every bool default here is false, so in practice only true flags are exported, in
            // Importer's text form for true.
            void AddBool(ColumnInfo.ProfileProperties key, bool value, bool defaultValue)
            {
                if (value != defaultValue)
                    dictValues.Add(key, Importer.GetBoolAsString(value));
            }

            // string.Equals is ordinal and case-sensitive, so a change of case alone already
            // counts as a difference; Dictionary.Add throws on a key that is already present, so
            // the caller must pass a dictionary without these keys.
            void AddText(ColumnInfo.ProfileProperties key, string value, string defaultValue)
            {
                if (!string.Equals(value, defaultValue))
                    dictValues.Add(key, value);
            }

            AddBool(ColumnInfo.ProfileProperties.EmailMarkAsRead, MarkEmailAsRead, defaults.MarkEmailAsRead);
            // Compared with the default WithoutReceipt and written as its integer, e.g.
            // WithReceipt becomes "1".
            if (!ReceiptOption.Equals(defaults.ReceiptOption))
                dictValues.Add(ColumnInfo.ProfileProperties.EmailReceiptOption, ((int)ReceiptOption).ToString());
            AddBool(ColumnInfo.ProfileProperties.EmailMarkAsTask, MarkEmailAsTask, defaults.MarkEmailAsTask);
            AddBool(ColumnInfo.ProfileProperties.EmailAssignCategories, AssignCategories, defaults.AssignCategories);
            AddText(ColumnInfo.ProfileProperties.EmailCategoryNames, CategoryNames, defaults.CategoryNames);
            AddBool(ColumnInfo.ProfileProperties.EmailAddSubjectPrefix, AddSubjectPrefix, defaults.AddSubjectPrefix);
            AddText(ColumnInfo.ProfileProperties.EmailSubjectPrefix, SubjectPrefix, defaults.SubjectPrefix);

            AddBool(ColumnInfo.ProfileProperties.EmailMoveEmail, MoveEmail, defaults.MoveEmail);
            AddBool(ColumnInfo.ProfileProperties.EmailMoveNoReprocessing, MoveNoReprocessing, defaults.MoveNoReprocessing);
            AddText(ColumnInfo.ProfileProperties.EmailMoveDestination, MoveDestination, defaults.MoveDestination);
            AddText(ColumnInfo.ProfileProperties.EmailMoveSubDirs, MoveSubDirs, defaults.MoveSubDirs);
            AddText(ColumnInfo.ProfileProperties.EmailMovePreviewSender, MovePreviewSender, defaults.MovePreviewSender);
            AddText(ColumnInfo.ProfileProperties.EmailMovePreviewRecipient, MovePreviewRecipient, defaults.MovePreviewRecipient);
            AddText(ColumnInfo.ProfileProperties.EmailMovePreviewSubject, MovePreviewSubject, defaults.MovePreviewSubject);

            AddBool(ColumnInfo.ProfileProperties.EmailCopyEmail, CopyEmail, defaults.CopyEmail);
            AddText(ColumnInfo.ProfileProperties.EmailCopyDestination, CopyDestination, defaults.CopyDestination);
            AddText(ColumnInfo.ProfileProperties.EmailCopySubDirs, CopySubDirs, defaults.CopySubDirs);
            AddText(ColumnInfo.ProfileProperties.EmailCopyPreviewSender, CopyPreviewSender, defaults.CopyPreviewSender);
            AddText(ColumnInfo.ProfileProperties.EmailCopyPreviewRecipient, CopyPreviewRecipient, defaults.CopyPreviewRecipient);
            AddText(ColumnInfo.ProfileProperties.EmailCopyPreviewSubject, CopyPreviewSubject, defaults.CopyPreviewSubject);
            AddText(ColumnInfo.ProfileProperties.EmailCopySubjectPrefix, CopySubjectPrefix, defaults.CopySubjectPrefix);
            AddBool(ColumnInfo.ProfileProperties.EmailCopyMarkAsRead, CopyMarkAsRead, defaults.CopyMarkAsRead);
            AddBool(ColumnInfo.ProfileProperties.EmailCopyMarkAsTask, CopyMarkAsTask, defaults.CopyMarkAsTask);
            AddBool(ColumnInfo.ProfileProperties.EmailCopyAssignCategories, CopyAssignCategories, defaults.CopyAssignCategories);
            AddText(ColumnInfo.ProfileProperties.EmailCopyCategoryNames, CopyCategoryNames, defaults.CopyCategoryNames);
            AddBool(ColumnInfo.ProfileProperties.EmailCopyRemoveDecryption, CopyRemoveDecryption, defaults.CopyRemoveDecryption);

            AddBool(ColumnInfo.ProfileProperties.EmailForwardEmailActive, ForwardItems.Active, defaults.ForwardItems.Active);
            // One row of six column keys per forward slot, in the order the loop indexes them:
            // recipients, filter, DNC filter, trim flag, ZIP extraction, ZIP password.
            var forwardColumns = new[]
            {
                new[] { ColumnInfo.ProfileProperties.EmailForwardEmail1Recipients, ColumnInfo.ProfileProperties.EmailForwardEmail1FilterC, ColumnInfo.ProfileProperties.EmailForwardEmail1FilterDNC, ColumnInfo.ProfileProperties.EmailForwardEmail1FilterTrim, ColumnInfo.ProfileProperties.EmailForwardEmail1ExtractZIPArchives, ColumnInfo.ProfileProperties.EmailForwardEmail1ZIPPassword },
                new[] { ColumnInfo.ProfileProperties.EmailForwardEmail2Recipients, ColumnInfo.ProfileProperties.EmailForwardEmail2FilterC, ColumnInfo.ProfileProperties.EmailForwardEmail2FilterDNC, ColumnInfo.ProfileProperties.EmailForwardEmail2FilterTrim, ColumnInfo.ProfileProperties.EmailForwardEmail2ExtractZIPArchives, ColumnInfo.ProfileProperties.EmailForwardEmail2ZIPPassword },
                new[] { ColumnInfo.ProfileProperties.EmailForwardEmail3Recipients, ColumnInfo.ProfileProperties.EmailForwardEmail3FilterC, ColumnInfo.ProfileProperties.EmailForwardEmail3FilterDNC, ColumnInfo.ProfileProperties.EmailForwardEmail3FilterTrim, ColumnInfo.ProfileProperties.EmailForwardEmail3ExtractZIPArchives, ColumnInfo.ProfileProperties.EmailForwardEmail3ZIPPassword }
            };
            // Forward items are compared with a blank ForwardItem rather than with defaults,
            // because a fresh EmailManager has no items to compare with.
            var defaultItem = new ForwardItem();
            // Stops at whichever runs out first: with five items only the first three are
            // exported, and with one item only the slot-1 columns can appear.
            for (var i = 0; i < forwardColumns.Length && i < ForwardItems.Items.Count; i++)
            {
                var item = ForwardItems.Items[i];
                var keys = forwardColumns[i];
                AddText(keys[0], item.Recipients, defaultItem.Recipients);
                AddText(keys[1], item.FilterForFilename, defaultItem.FilterForFilename);
                AddText(keys[2], item.FilterForFilenameDNC, defaultItem.FilterForFilenameDNC);
                AddBool(keys[3], item.EvaluateLeadingAndTrailingSpaces, defaultItem.EvaluateLeadingAndTrailingSpaces);
                AddBool(keys[4], item.ExtractZIPArchives, defaultItem.ExtractZIPArchives);
                AddText(keys[5], item.ZIPPassword, defaultItem.ZIPPassword);
            }

            AddBool(ColumnInfo.ProfileProperties.EmailRedirectEmail, RedirectEmail, defaults.RedirectEmail);
            AddText(ColumnInfo.ProfileProperties.EmailRedirectEmailTo, RedirectEmailTo, defaults.RedirectEmailTo);
            AddBool(ColumnInfo.ProfileProperties.EmailReplaceExtractedAttachments, ReplaceExtractedAttachments, defaults.ReplaceExtractedAttachments);
            // Written as a decimal string only when it is not 0, e.g. 7 days becomes "7"; the
            // default 0 (replace at once) is never exported.
            if (ReplacementPostponement != defaults.ReplacementPostponement)
                dictValues.Add(ColumnInfo.ProfileProperties.EmailReplacementPostponement, ReplacementPostponement.ToString());
        }
    }
}
