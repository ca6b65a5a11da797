/*
 * Turns comma-separated text into mail-processing Profile objects and merges them into the stored
 * profile collection. ReadFromCSVFile reads a file into raw rows of cells, skipping an optional
 * caption row and rows whose cells are all empty. AddProfiles takes the data column by column:
 * each ColumnInfo names one profile property and holds one value per row. It builds one Profile
 * per row and keeps it in the _importedProfiles buffer. Save checks every buffered profile, shows
 * a message box and stops at the first rule that fails, and loads, extends and saves the stored
 * Profiles only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CsvHelper;

namespace CysaVik.Classes.CSV
{
    /// <summary>
    /// Holds the profiles built by AddProfiles until Save decides whether they may be stored, so
    /// the order of use is: construct with a creation date, call AddProfiles one or more times,
    /// then call Save.
    /// </summary>
    public class Importer
    {
        /// <summary>
        /// Buffer shared by AddProfiles, which appends to it, and Save, which reads it. Nothing in
        /// this class clears it, so a second AddProfiles call adds its rows after those of the
        /// first.
        /// </summary>
        private List<Profile> _importedProfiles = new List<Profile>();
        /// <summary>
        /// The only constructor always overwrites this initial value. AddProfiles copies it into
        /// each profile's CreationTime, and Save passes it again when adding the profiles to the
        /// stored collection.
        /// </summary>
        private DateTime _profileCreationDate = DateTime.Today;

        /// <summary>
        /// The date given here applies to every profile this instance imports, whatever the number
        /// of AddProfiles calls.
        /// </summary>
        public Importer ( DateTime profileCreationDate )
        {
            _profileCreationDate = profileCreationDate;
        }

        /// <summary>
        /// Produces the same encoding that AddProfiles reads back: true becomes "1" and false
        /// becomes "0". On import only the exact trimmed text "1" means true, so "true", "yes", "0"
        /// or an empty cell all become false.
        /// </summary>
        public static string GetBoolAsString ( bool value ) => value ? "1" : "0";

        /// <summary>
        /// Builds one Profile per row index. For each row it walks every column, takes that
        /// column's value at the row index and stores it in the profile property the column names.
        /// Text is converted where the target is not a string. Three forward items are filled
        /// during the walk and attached at the end of the row, and the finished profile is buffered
        /// for Save.
        /// </summary>
        public void AddProfiles ( List<ColumnInfo> columnInfos )
        {
            // With no columns there is no way to know how many rows exist, so nothing is added. A
            // null list is not handled here and makes Any fail.
            if (!columnInfos.Any ()) { return; }

            // The row count comes from the first column only. Every other column is indexed with
            // the same row index, so each needs at least this many values. For example, if the
            // first column holds 3 values, rows 0, 1 and 2 become 3 profiles.
            var itemCount = columnInfos.First ().Values.Count;

            // Each pass of this loop handles one row and yields exactly one profile, even when all
            // of that row's cells are empty.
            for (var i = 0; i < itemCount; i++)
            {
                // Each row starts from a fresh Profile, so settings never carry over from one row
                // to the next. Anything no column sets keeps the value the Profile was created
                // with.
                var profile = new Profile { CreationTime = _profileCreationDate };
                // The three forward slots are kept as locals rather than looked up on the profile.
                // Columns for slot 1, 2 or 3 can then come in any order, and the items are
                // attached once after all columns are read.
                var forwardItem1 = new ForwardItem ();
                var forwardItem2 = new ForwardItem ();
                var forwardItem3 = new ForwardItem ();

                // Columns are applied in list order. If two columns name the same property, the
                // later one wins for plain assignments. Monitored folders are the exception: their
                // values are appended, so both columns add to the list.
                foreach (var columnInfo in columnInfos)
                {
                    // Trimming happens once for every kind of column, so " 1 " counts as true,
                    // numbers with spaces around them parse, and every stored string has its
                    // leading and trailing spaces removed.
                    var text = columnInfo.Values[i].Trim ();

                    // The switch has no default case, so a column whose property matches none of
                    // the cases is skipped without any message.
                    switch (columnInfo.Property)
                    {
                        #region General

                        case ColumnInfo.ProfileProperties.GeneralName:
                            // The name is stored as trimmed. It may be empty, because no check
                            // here or in Save looks at it.
                            profile.Name = text;
                            break;

                        case ColumnInfo.ProfileProperties.GeneralComment:
                            profile.Comment = text;
                            break;

                        case ColumnInfo.ProfileProperties.GeneralActive:
                            // Like every boolean column here, only the exact text "1" gives true.
                            // A cell reading "True" or "yes" switches the profile off rather than
                            // on.
                            profile.Active = text == "1";
                            break;

                        // Uses the same "1"-only rule. A missing column leaves the Profile's own
                        // default in place rather than setting false.
                        case ColumnInfo.ProfileProperties.GeneralStopProcessingAfterApplying:
                            profile.StopProcessingAfterApplying = text == "1";
                            break;

                        #endregion General

                        #region Folders

                        // A single cell holds several folders separated by semicolons. Empty
                        // pieces are dropped, so "Inbox;;Archive;" gives two folders, "Inbox" and
                        // "Archive". The pieces are not trimmed one by one, so "Inbox; Archive"
                        // keeps the leading space in " Archive".
                        case ColumnInfo.ProfileProperties.FolderMonitoredFolders:
                            {
                                var items =
                                    text.Split (
                                        new[] { ";" },
                                        StringSplitOptions.RemoveEmptyEntries).ToList ();
                                // Every folder path is made to start with two backslashes.
                                // "Mailbox\Inbox" becomes "\\Mailbox\Inbox", while
                                // "\\Mailbox\Inbox" is left as it is, so a path is never prefixed
                                // twice.
                                items =
                                items.Select (f => !f.StartsWith (@"\\") ? @"\\" + f : f).
                                    ToList ();
                                // AddRange appends to the list rather than replacing it. Save
                                // later rejects an active task profile whose list is still empty,
                                // for example when this cell held only ";".
                                profile.FolderManager.CheckedFoldersList.AddRange (items);
                            }
                            break;

                        case ColumnInfo.ProfileProperties.FolderIncludingSubFolders:
                            // Applies to all folders gathered above. The column order does not
                            // matter, because this is a separate flag on the same folder manager.
                            profile.FolderManager.IncludingSubFolders = (text == "1");
                            break;

                        #endregion Folders

                        #region Filter

                        case ColumnInfo.ProfileProperties.FilterSenderName:
                            // Filter texts are stored without checks at this point. Save later
                            // passes each one, together with its DNC counterpart, to VerifyFilter,
                            // so bad filter text is reported only when saving.
                            profile.Filter.SenderName = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterSenderAddress:
                            // Paired in Save with SenderAddressDNC and checked under the same
                            // evaluate-spaces flag as the other filters of this profile.
                            profile.Filter.SenderAddress = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterSubject:
                            profile.Filter.Subject = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterFilename:
                            // The file name filter is checked in Save with its FilenameDNC
                            // counterpart, under the description taken from
                            // SharedGlobalStrings.Dateiname.
                            profile.Filter.Filename = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterRecipientName:
                            profile.Filter.RecipientName = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterRecipientAddress:
                            profile.Filter.RecipientAddress = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterMessageHeader:
                            // Message header text is paired with MessageHeaderDNC when Save
                            // verifies filters.
                            profile.Filter.MessageHeader = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterBody:
                            profile.Filter.Body = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterEmailPath:
                            // Email path filter text is paired with EmailPathDNC when Save
                            // verifies filters.
                            profile.Filter.EmailPath = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterSenderNameDNC:
                            // The DNC value is the second half of a pair. VerifyFilter checks it
                            // next to SenderName, and either half can make the whole import stop.
                            profile.Filter.SenderNameDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterSenderAddressDNC:
                            profile.Filter.SenderAddressDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterSubjectDNC:
                            profile.Filter.SubjectDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterFilenameDNC:
                            profile.Filter.FilenameDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterRecipientNameDNC:
                            profile.Filter.RecipientNameDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterRecipientAddressDNC:
                            profile.Filter.RecipientAddressDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterMessageHeaderDNC:
                            profile.Filter.MessageHeaderDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterBodyDNC:
                            // Body filter texts are the last pair Save checks for each profile.
                            // Save stops at the first pair that fails.
                            profile.Filter.BodyDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterEmailPathDNC:
                            profile.Filter.EmailPathDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.FilterFileSizeOperator:
                            // Enum.TryParse here matches member names case-sensitively, and it
                            // also accepts numeric text. On failure, for example with a misspelled
                            // name, nothing is assigned and the operator keeps its previous value
                            // without any message.
                            if (Enum.TryParse (
                                text, out FileSizeFilter.ComparisonOperators filterFileSizeOperator))
                                profile.Filter.FileSize.Operator = filterFileSizeOperator;
                            break;

                        case ColumnInfo.ProfileProperties.FilterFileSizeValue1Unit:
                            if (Enum.TryParse (
                                text, out FileSizeValue.Units filterFileSizeValue1Unit))
                                profile.Filter.FileSize.Value1.Unit = filterFileSizeValue1Unit;
                            break;

                        case ColumnInfo.ProfileProperties.FilterFileSizeValue1Value:
                            // int.TryParse uses the current culture with integer style. "1000"
                            // works, while "1.5" or "1 000" fail and leave Value1 unchanged. A
                            // value above int.MaxValue also fails instead of wrapping.
                            if (int.TryParse (
                                text, out var filterFileSizeValue1ValueInt))
                                profile.Filter.FileSize.Value1.Value = filterFileSizeValue1ValueInt;
                            break;

                        case ColumnInfo.ProfileProperties.FilterFileSizeValue2Unit:
                            // The second size value is set separately from the first. Whether it
                            // is used depends on the operator and is not decided here.
                            if (Enum.TryParse (
                                text, out FileSizeValue.Units filterFileSizeValue2Unit))
                                profile.Filter.FileSize.Value2.Unit = filterFileSizeValue2Unit;
                            break;

                        case ColumnInfo.ProfileProperties.FilterFileSizeValue2Value:
                            if (int.TryParse (
                                text, out var filterFileSizeValue2ValueInt))
                                profile.Filter.FileSize.Value2.Value = filterFileSizeValue2ValueInt;
                            break;

                        case ColumnInfo.ProfileProperties.FilterAttachmentCountOperator:
                            if (Enum.TryParse (
                                text, out AttachmentCountFilter.ComparisonOperators filterAttachmentCountOperator))
                                profile.Filter.AttachmentCount.Operator = filterAttachmentCountOperator;
                            break;

                        case ColumnInfo.ProfileProperties.FilterAttachmentCountValue1:
                            // The attachment count limits follow the same rule as the other
                            // integer columns: text that cannot be parsed leaves the earlier value
                            // in place.
                            if (int.TryParse (
                                text, out var filterAttachmentCountValue1Int))
                                profile.Filter.AttachmentCount.Value1 = filterAttachmentCountValue1Int;
                            break;

                        case ColumnInfo.ProfileProperties.FilterAttachmentCountValue2:
                            if (int.TryParse (
                                text, out var filterAttachmentCountValue2Int))
                                profile.Filter.AttachmentCount.Value2 = filterAttachmentCountValue2Int;
                            break;

                        case ColumnInfo.ProfileProperties.FilterDateOperator:
                            // A date operator name that cannot be parsed leaves the operator
                            // unchanged, even if DateFrom or DateTo below are filled.
                            if (Enum.TryParse (
                                text, out DateFilter.ComparisonOperators filterDateOperator))
                                profile.Filter.Date.Operator = filterDateOperator;
                            break;

                        case ColumnInfo.ProfileProperties.FilterDateFrom:
                            // DateTime.TryParse reads the text under the current culture. The same
                            // cell can give a different day on machines with different regional
                            // settings, and text it cannot read leaves DateFrom unchanged.
                            if (DateTime.TryParse (
                                text, out var filterDateFrom))
                                profile.Filter.Date.DateFrom = filterDateFrom;
                            break;

                        case ColumnInfo.ProfileProperties.FilterDateTo:
                            if (DateTime.TryParse (
                                text, out var filterDateTo))
                                profile.Filter.Date.DateTo = filterDateTo;
                            break;

                        case ColumnInfo.ProfileProperties.FilterSenderEmailType:
                            // The sender email type is taken from a nested enum of
                            // SenderEmailTypeFilter, under the same name-or-number parsing rule as
                            // the other enum columns.
                            if (Enum.TryParse (
                                text, out SenderEmailTypeFilter.FilterTypes filterSenderEmailTypeOption))
                                profile.Filter.SenderEmailType.FilterType = filterSenderEmailTypeOption;
                            break;

                        case ColumnInfo.ProfileProperties.FilterEmailReadStatus:
                            // The read status filter comes from EmailReadStatusFilter.StatusTypes.
                            // A cell that does not parse leaves the earlier status.
                            if (Enum.TryParse (
                                text, out EmailReadStatusFilter.StatusTypes filterEmailReadStatus))
                                profile.Filter.EmailReadStatus.StatusType = filterEmailReadStatus;
                            break;

                        case ColumnInfo.ProfileProperties.FilterEvaluateLeadingAndTrailingSpaces:
                            // Save passes this flag to every VerifyFilter call for this profile,
                            // so it changes how all nine filter pairs are checked, not only one of
                            // them.
                            profile.Filter.EvaluateLeadingAndTrailingSpaces = text == "1";
                            break;

                        #endregion Filter

                        #region EmailManager

                        case ColumnInfo.ProfileProperties.EmailMarkAsRead:
                            // Stored as a boolean on the email manager. Save places no rule on it.
                            profile.EmailManager.MarkEmailAsRead = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailReceiptOption:
                            // The receipt option is an enum on EmailManager. A cell that cannot be
                            // parsed keeps the earlier option.
                            if (
                                Enum.TryParse(text, out EmailManager.ReceiptOptions receiptOption))
                                profile.EmailManager.ReceiptOption = receiptOption;
                            break;

                        case ColumnInfo.ProfileProperties.EmailMarkAsTask:
                            profile.EmailManager.MarkEmailAsTask = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailAssignCategories:
                            // The flag and the category names are separate columns. Nothing here
                            // requires names when the flag is "1".
                            profile.EmailManager.AssignCategories = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailCategoryNames:
                            profile.EmailManager.CategoryNames = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmailActive:
                            // This switch sits on the ForwardItems collection itself, not on any
                            // of the three slot items, so it applies to all of them together.
                            profile.EmailManager.ForwardItems.Active = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail1Recipients:
                            // Slot 1 collects its recipients, filters, trim flag, ZIP settings and
                            // ZIP password from separate columns. Slots 2 and 3 below follow the
                            // same pattern with their own columns.
                            forwardItem1.Recipients = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail1FilterC:
                            forwardItem1.FilterForFilename = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail1FilterDNC:
                            forwardItem1.FilterForFilenameDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail1FilterTrim:
                            forwardItem1.EvaluateLeadingAndTrailingSpaces = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail1ExtractZIPArchives:
                            forwardItem1.ExtractZIPArchives = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail1ZIPPassword:
                            // The forward ZIP password is stored as plain cell text. Unlike the
                            // task ZIP password columns, it is not passed through
                            // AESEncryption.Encrypt.
                            forwardItem1.ZIPPassword = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail2Recipients:
                            // Second forward slot. It is filled the same way as slot 1 and
                            // attached second after the column loop.
                            forwardItem2.Recipients = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail2FilterC:
                            forwardItem2.FilterForFilename = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail2FilterDNC:
                            forwardItem2.FilterForFilenameDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail2FilterTrim:
                            forwardItem2.EvaluateLeadingAndTrailingSpaces = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail2ExtractZIPArchives:
                            forwardItem2.ExtractZIPArchives = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail2ZIPPassword:
                            forwardItem2.ZIPPassword = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail3Recipients:
                            // Third forward slot. It is filled the same way as slot 1 and attached
                            // last after the column loop.
                            forwardItem3.Recipients = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail3FilterC:
                            forwardItem3.FilterForFilename = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail3FilterDNC:
                            forwardItem3.FilterForFilenameDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail3FilterTrim:
                            forwardItem3.EvaluateLeadingAndTrailingSpaces = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail3ExtractZIPArchives:
                            forwardItem3.ExtractZIPArchives = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.EmailForwardEmail3ZIPPassword:
                            forwardItem3.ZIPPassword = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailAddSubjectPrefix:
                            // The prefix switch and the prefix text are independent columns. A
                            // prefix can be stored while the switch stays off.
                            profile.EmailManager.AddSubjectPrefix = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailSubjectPrefix:
                            profile.EmailManager.SubjectPrefix = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailMoveEmail:
                            // Save rejects any profile with this flag on and a blank
                            // MoveDestination. Setting the flag without the destination column
                            // therefore blocks the whole import.
                            profile.EmailManager.MoveEmail = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailMoveNoReprocessing:
                            profile.EmailManager.MoveNoReprocessing = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailMoveDestination:
                            // The destination is stored as trimmed text. Save only checks that it
                            // is not blank when MoveEmail is on.
                            profile.EmailManager.MoveDestination = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailMoveSubDirs:
                            profile.EmailManager.MoveSubDirs = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailMovePreviewSender:
                            profile.EmailManager.MovePreviewSender = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailMovePreviewRecipient:
                            profile.EmailManager.MovePreviewRecipient = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailMovePreviewSubject:
                            profile.EmailManager.MovePreviewSubject = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailCopyEmail:
                            // Unlike the move option, copying is not checked in Save, so CopyEmail
                            // can be on with an empty CopyDestination.
                            profile.EmailManager.CopyEmail = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailCopyDestination:
                            profile.EmailManager.CopyDestination = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailCopySubDirs:
                            profile.EmailManager.CopySubDirs = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailCopyPreviewSender:
                            profile.EmailManager.CopyPreviewSender = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailCopyPreviewRecipient:
                            profile.EmailManager.CopyPreviewRecipient = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailCopyPreviewSubject:
                            profile.EmailManager.CopyPreviewSubject = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailCopySubjectPrefix:
                            profile.EmailManager.CopySubjectPrefix = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailCopyMarkAsRead:
                            profile.EmailManager.CopyMarkAsRead = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailCopyMarkAsTask:
                            profile.EmailManager.CopyMarkAsTask = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailCopyAssignCategories:
                            profile.EmailManager.CopyAssignCategories = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailCopyCategoryNames:
                            profile.EmailManager.CopyCategoryNames = text;
                            break;

                        case ColumnInfo.ProfileProperties.EmailCopyRemoveDecryption:
                            // Stored with the same "1"-only rule as the other copy flags.
                            profile.EmailManager.CopyRemoveDecryption = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailReplaceExtractedAttachments:
                            // Part of a combined check in Save. With attachment saving active,
                            // this flag on and ZIP unpacking on, StoreZipArchive must also be on,
                            // or the import is refused.
                            profile.EmailManager.ReplaceExtractedAttachments = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailReplacementPostponement:
                            {
                                // Unlike the other integer columns, a failed parse here sets the
                                // value to 0 instead of keeping the earlier one. For example,
                                // "abc" or an empty cell gives 0, and "7" gives 7.
                                if (int.TryParse (text, out var postponementDays))
                                {
                                    profile.EmailManager.ReplacementPostponement = postponementDays;
                                }
                                else
                                {
                                    profile.EmailManager.ReplacementPostponement = 0;
                                }
                            }
                            break;

                        case ColumnInfo.ProfileProperties.EmailRedirectEmail:
                            // The redirect switch and its target address come from separate
                            // columns, and Save does not check that a target is given.
                            profile.EmailManager.RedirectEmail = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.EmailRedirectEmailTo:
                            profile.EmailManager.RedirectEmailTo = text;
                            break;

                        #endregion EmailManager

                        #region NotificationManager

                        case ColumnInfo.ProfileProperties.NotificationNotifyOnSuccess:
                            // Each of the four notify flags is paired in Save with its recipients
                            // column. A flag set to "1" with blank recipients refuses the whole
                            // import.
                            profile.Notification.NotifyOnSuccess = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.NotificationNotifyOnError:
                            profile.Notification.NotifyOnError = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.NotificationNotifyOnNoMatch:
                            profile.Notification.NotifyOnNoMatch = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.NotificationNotifyOnMissingAttachments:
                            profile.Notification.NotifyOnMissingAttachments = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.NotificationRecipientsOnSuccess:
                            // Recipients are one trimmed text and are not split here. Save only
                            // tests that the text is not blank when NotifyOnSuccess is on.
                            profile.Notification.RecipientsOnSuccess = text;
                            break;

                        case ColumnInfo.ProfileProperties.NotificationRecipientsOnError:
                            profile.Notification.RecipientsOnError = text;
                            break;

                        case ColumnInfo.ProfileProperties.NotificationRecipientsOnNoMatch:
                            profile.Notification.RecipientsOnNoMatch = text;
                            break;

                        case ColumnInfo.ProfileProperties.NotificationRecipientsOnMissingAttachments:
                            profile.Notification.RecipientsOnMissingAttachments = text;
                            break;

                        case ColumnInfo.ProfileProperties.NotificationPlaySound:
                            // The sound switch and file name are independent. No check here or in
                            // Save requires a file name.
                            profile.Notification.PlaySound = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.NotificationSoundFilename:
                            profile.Notification.SoundFilename = text;
                            break;

                        #endregion NotificationManager

                        #region AutoReplyManager

                        case ColumnInfo.ProfileProperties.AutoReplyOnSuccessActive:
                            // The auto-reply manager has three separate items: reply on success,
                            // reply on missing attachment, and reply on attachment count mismatch.
                            // Each has its own set of columns.
                            profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.Active = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnSuccessSendUnsigned:
                            profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.SendUnsigned = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnSuccessSendUsingRecipientsAccount:
                            profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.SendUsingRecipientsAccount =
                                (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnSuccessText:
                            profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.Text = text;
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnSuccessTextOutsideBH:
                            profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.TextOutsideBH = text;
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnSuccessAccount:
                            // The account is an AutoReplyItem.Accounts value. A name that does not
                            // parse leaves the earlier account.
                            if (Enum.TryParse (
                                text, out AutoReplyItem.Accounts autoReplyOnSuccessAccount))
                                profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.Account = autoReplyOnSuccessAccount;
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnSuccessForceHTMLFormat:
                            profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.ForceHTMLFormat =
                                (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnSuccessRemoveRepliedStatus:
                            profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.RemoveRepliedStatus =
                                (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnMissingAttachmentsActive:
                            // This item has no Account or ForceHTMLFormat columns among the cases
                            // shown, so those settings keep the values the profile was created
                            // with.
                            profile.AutoReplyManager.ReplyIfAttachmentIsMissing.Active = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnMissingAttachmentsSendUnsigned:
                            profile.AutoReplyManager.ReplyIfAttachmentIsMissing.SendUnsigned =
                                (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnMissingAttachmentsSendUsingRecipientsAccount:
                            profile.AutoReplyManager.ReplyIfAttachmentIsMissing.SendUsingRecipientsAccount =
                                (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnMissingAttachmentsText:
                            profile.AutoReplyManager.ReplyIfAttachmentIsMissing.Text = text;
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnMissingAttachmentsTextOutsideBH:
                            profile.AutoReplyManager.ReplyIfAttachmentIsMissing.TextOutsideBH = text;
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnMissingAttachmentsRemoveRepliedStatus:
                            profile.AutoReplyManager.ReplyIfAttachmentIsMissing.RemoveRepliedStatus =
                                (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountOperator:
                            // The operator enum is nested in
                            // AttachmentCountAutoReplyItem.AttachmentCountFilter, which is a
                            // different type from the message filter's AttachmentCountFilter used
                            // earlier.
                            if (Enum.TryParse (
                                text,
                                out AttachmentCountAutoReplyItem.AttachmentCountFilter.ComparisonOperators
                                    autoReplyOnIncorrectAttachmentCountOperator))
                                profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Filter.Operator =
                                    autoReplyOnIncorrectAttachmentCountOperator;
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountValue:
                            // This item has one count value, not two. Text that does not parse
                            // leaves it unchanged.
                            if (int.TryParse (
                                text, out var autoReplyOnIncorrectAttachmentCountValueInt))
                                profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Filter.Value =
                                    autoReplyOnIncorrectAttachmentCountValueInt;
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountActive:
                            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Active =
                                (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountSendUnsigned:
                            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.SendUnsigned =
                                (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountSendUsingRecipientsAccount:
                            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.SendUsingRecipientsAccount =
                                (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountText:
                            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Text = text;
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountTextOutsideBH:
                            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.TextOutsideBH = text;
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountAccount:
                            if (Enum.TryParse (
                                text, out AutoReplyItem.Accounts autoReplyOnIncorrectAttachmentCountAccount))
                                profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Account =
                                    autoReplyOnIncorrectAttachmentCountAccount;
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountForceHTMLFormat:
                            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.ForceHTMLFormat =
                                (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.AutoReplyOnIncorrectAttachmentCountRemoveRepliedStatus:
                            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.RemoveRepliedStatus =
                                (text == "1");
                            break;

                        #endregion AutoReplyManager

                        #region TaskSaveAttachments

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsActive:
                            // Save checks several rules that hinge on this flag: a non-blank
                            // FixedPath with no "<", at least one monitored folder, and the ZIP
                            // store rule.
                            profile.TaskSaveAttachments.Active = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsPreviewFilename:
                            profile.TaskSaveAttachments.PreviewFilename = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsPreviewSubject:
                            profile.TaskSaveAttachments.PreviewSubject = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsExecutionRunProgram:
                            // The execution manager settings are stored without any check. An
                            // empty program file name is accepted even when RunProgram is "1".
                            profile.TaskSaveAttachments.ExecutionManager.RunProgram = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsExecutionProgramFilename:
                            profile.TaskSaveAttachments.ExecutionManager.ProgramFilename = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsExecutionProgramParameter:
                            profile.TaskSaveAttachments.ExecutionManager.ProgramParameter = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsExecutionProgramHidden:
                            profile.TaskSaveAttachments.ExecutionManager.ProgramHidden = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsExecutionRunOnlyOnce:
                            profile.TaskSaveAttachments.ExecutionManager.RunOnlyOnce = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsStorageFixedPath:
                            // Save refuses the import when attachment saving is active and this
                            // path is blank or contains "<". This value therefore decides whether
                            // the whole batch is stored.
                            profile.TaskSaveAttachments.StorageManager.FixedPath = text?.Trim () ?? "";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsStorageSubfolders:
                            profile.TaskSaveAttachments.StorageManager.Subfolders = text?.Trim () ?? "";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsStorageFilename:
                            // Save places no rule on this attachment file name. Only the email
                            // task's file name is required there.
                            profile.TaskSaveAttachments.StorageManager.Filename = text?.Trim () ?? "";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsStorageExistsOption:
                            // FileExistsOption is shared by the attachment and email storage
                            // managers. Each has its own column.
                            if (Enum.TryParse (
                                text, out StorageManager.FileExistsOption taskSaveAttachmentsFileExistsOption))
                                profile.TaskSaveAttachments.StorageManager.ExistsOption
                                    = taskSaveAttachmentsFileExistsOption;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsStorageSaveAllAttachments:
                            profile.TaskSaveAttachments.StorageManager.SaveAllAttachments = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsStorageParentFolderNameToStopAt:
                            // Stored as is, with no check, unlike the fixed path.
                            profile.TaskSaveAttachments.StorageManager.ParentFolderNameToStopAt = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPUnpackZipArchives:
                            // Save refers to this flag. With replacement of extracted attachments
                            // on and attachment saving active, unpacking also needs
                            // StoreZipArchive set.
                            profile.TaskSaveAttachments.ZipManager.UnpackZipArchives = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPPassword:
                            // A readable password from the cell is encrypted with
                            // AESEncryption.Encrypt and a constant key before it is stored. The
                            // next case stores already-encrypted text as it is. If both columns
                            // appear, the later one in the column list wins.
                            profile.TaskSaveAttachments.ZipManager.Password =
                            AESEncryption.Encrypt (text, "ZIP_PASSWORD_KEY_PLACEHOLDER");
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPEncryptedPassword:
                            // Takes text assumed to be encrypted already and stores it without
                            // changes. This case never calls AESEncryption.
                            profile.TaskSaveAttachments.ZipManager.Password = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPFilterForFilename:
                            profile.TaskSaveAttachments.ZipManager.FilterForFilename = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPFilterForFilenameDNC:
                            profile.TaskSaveAttachments.ZipManager.FilterForFilenameDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPEvaluateLeadingAndTrailingSpaces:
                            profile.TaskSaveAttachments.ZipManager.EvaluateLeadingAndTrailingSpaces = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPStoreZipArchive:
                            // In Save, this flag is the last part of the ZIP check: it must be "1"
                            // whenever unpacking and replacement are both on for an active
                            // attachment task.
                            profile.TaskSaveAttachments.ZipManager.StoreZipArchive = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPIncludeNameOfZIPArchive:
                            profile.TaskSaveAttachments.ZipManager.IncludeNameOfZIPArchive = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPExtractFilesToSubFolder:
                            profile.TaskSaveAttachments.ZipManager.ExtractFilesToSubFolder = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPExtractFilesOnly:
                            profile.TaskSaveAttachments.ZipManager.ExtractFilesOnly = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPArchiveNameToUse:
                            // ZIPArchiveNames is an enum nested in ZipManager. A cell that does
                            // not parse keeps the earlier value.
                            if (Enum.TryParse (
                                text, out ZipManager.ZIPArchiveNames taskSaveAttachmentsZipArchiveNameToUse))
                                profile.TaskSaveAttachments.ZipManager.ZIPArchiveNameToUse
                                    = taskSaveAttachmentsZipArchiveNameToUse;
                            break;

                        #endregion TaskSaveAttachments

                        #region TaskSaveEmails

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsActive:
                            // Save requires a non-blank StorageManager.Filename for this task and
                            // at least one monitored folder.
                            profile.TaskSaveEmails.Active = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsFileType:
                            // TaskSaveEmails.FileTypes is an enum of the task type itself. An
                            // unknown name keeps the earlier file type.
                            if (Enum.TryParse (
                                text, out TaskSaveEmails.FileTypes taskSaveEmailsFileType))
                                profile.TaskSaveEmails.FileType
                                    = taskSaveEmailsFileType;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsPreviewFilename:
                            profile.TaskSaveEmails.PreviewFilename = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsPreviewSubject:
                            profile.TaskSaveEmails.PreviewSubject = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsExecutionRunProgram:
                            profile.TaskSaveEmails.ExecutionManager.RunProgram = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsExecutionProgramFilename:
                            profile.TaskSaveEmails.ExecutionManager.ProgramFilename = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsExecutionProgramParameter:
                            profile.TaskSaveEmails.ExecutionManager.ProgramParameter = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsExecutionProgramHidden:
                            profile.TaskSaveEmails.ExecutionManager.ProgramHidden = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsExecutionRunOnlyOnce:
                            profile.TaskSaveEmails.ExecutionManager.RunOnlyOnce = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsStorageFixedPath:
                            profile.TaskSaveEmails.StorageManager.FixedPath = text?.Trim () ?? "";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsStorageSubfolders:
                            profile.TaskSaveEmails.StorageManager.Subfolders = text?.Trim () ?? "";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsStorageFilename:
                            // Save rejects the import when the email task is active and this file
                            // name is blank.
                            profile.TaskSaveEmails.StorageManager.Filename = text?.Trim () ?? "";
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsStorageParentFolderNameToStopAt:
                            profile.TaskSaveEmails.StorageManager.ParentFolderNameToStopAt = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsStorageExistsOption:
                            if (Enum.TryParse (
                                text, out StorageManager.FileExistsOption taskSaveEmailsFileExistsOption))
                                profile.TaskSaveEmails.StorageManager.ExistsOption
                                    = taskSaveEmailsFileExistsOption;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsPDFPaperSize:
                            // Paper size and orientation are plain integers here, with no range
                            // check. Text that does not parse keeps the earlier value.
                            if (int.TryParse (
                                text, out var pdfPaperSize))
                                profile.TaskSaveEmails.PDFOptions.PaperSize = pdfPaperSize;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsPDFOrientation:
                            if (int.TryParse (
                                text, out var pdfOrientation))
                                profile.TaskSaveEmails.PDFOptions.Orientation = pdfOrientation;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsPDFEmbedEmail:
                            profile.TaskSaveEmails.PDFOptions.EmbedEmail = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsPDFEmailEncryption:
                            // The email and the embedded emails each have their own
                            // PDFOptions.Encryptions column, parsed on its own.
                            if (Enum.TryParse (
                                text, out PDFOptions.Encryptions pdfEmailEncryption))
                                profile.TaskSaveEmails.PDFOptions.EmailEncryption = pdfEmailEncryption;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsPDFEmbedEmbeddedEmails:
                            profile.TaskSaveEmails.PDFOptions.EmbedEmbeddedEmails = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsPDFEmbeddedEmailEncryption:
                            if (Enum.TryParse (
                                text, out PDFOptions.Encryptions pdfEmbeddedEmailEncryption))
                                profile.TaskSaveEmails.PDFOptions.EmbeddedEmailEncryption = pdfEmbeddedEmailEncryption;
                            break;

                        case ColumnInfo.ProfileProperties.TaskSaveEmailsPDFEmbedAttachments:
                            profile.TaskSaveEmails.PDFOptions.EmbedAttachments = (text == "1");
                            break;

                        #endregion TaskSaveEmails

                        #region TaskConfirm

                        case ColumnInfo.ProfileProperties.TaskConfirmActive:
                            // The confirm task is not checked in Save, so URLPrefix may stay empty
                            // while the task is active.
                            profile.TaskConfirm.Active = (text == "1");
                            break;

                        case ColumnInfo.ProfileProperties.TaskConfirmURLPrefix:
                            profile.TaskConfirm.URLPrefix = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskConfirmMandatoryPartOfResult:
                            profile.TaskConfirm.MandatoryPartOfResult = text;
                            break;

                        #endregion TaskConfirm

                        #region TaskPrint

                        case ColumnInfo.ProfileProperties.TaskPrintActive:
                            // When active, the print task needs at least one monitored folder, as
                            // Save checks together with the two save tasks.
                            profile.TaskPrint.Active = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintPrintMessage:
                            profile.TaskPrint.PrintMessage = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintPrintAttachments:
                            profile.TaskPrint.PrintAttachments = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintPrintMessageUseCustomFontSettings:
                            profile.TaskPrint.UseCustomMessageFontSettings = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageFontName:
                            // The font name is not checked against installed fonts. Any text is
                            // stored.
                            profile.TaskPrint.MessageFontSettings.Name = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageFontSize:
                            {
                                // Only whole numbers parse, so "10" sets size 10 while "10.5"
                                // fails and keeps the earlier size.
                                if (int.TryParse(text, out var fontSize))
                                    profile.TaskPrint.MessageFontSettings.Size = fontSize;
                            }
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageFontStyle:
                            // FontStyle is a flags enum. Enum.TryParse also accepts
                            // comma-separated names, so "Bold, Italic" combines both styles, and
                            // "Bold,Unknown" fails as a whole and keeps the earlier style.
                            if (Enum.TryParse (
                                text, out System.Drawing.FontStyle fontStyle))
                                profile.TaskPrint.MessageFontSettings.Style = fontStyle;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintBasicFontSettingsName:
                            profile.TaskPrint.PlainTextFontSettings.Name = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintBasicFontSettingsSize:
                            {
                                if (int.TryParse(text, out var fontSize))
                                    profile.TaskPrint.PlainTextFontSettings.Size = fontSize;
                            }
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintBasicFontSettingsStyle:
                            if (Enum.TryParse (
                                text, out System.Drawing.FontStyle plainTextFontStyle))
                                profile.TaskPrint.PlainTextFontSettings.Style = plainTextFontStyle;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsAutoRotate:
                            // Auto-rotate and print size mode are enums nested in
                            // PagePrintSettings. The attachment settings use the same enums in
                            // their own columns.
                            if (Enum.TryParse (
                                text, out PagePrintSettings.AutoRotateOptions messageSettingsAutoRotateOption))
                                profile.TaskPrint.MessagePrintSettings.AutoRotateOption
                                    = messageSettingsAutoRotateOption;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsAutoCenterContent:
                            profile.TaskPrint.MessagePrintSettings.AutoCenterContent = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPrintSizeModeOption:
                            if (Enum.TryParse (
                                text, out PagePrintSettings.PrintSizeModeOptions messageSettingsPrintSizeModeOption))
                                profile.TaskPrint.MessagePrintSettings.PrintSizeModeOption
                                    = messageSettingsPrintSizeModeOption;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsScalingInPercent:
                            // Scaling is any integer. Nothing here limits it to a percentage
                            // range.
                            if (int.TryParse (
                                text, out var messageSettingsScalingInPercentInt))
                                profile.TaskPrint.MessagePrintSettings.ScalingInPercent
                                    = messageSettingsScalingInPercentInt;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsCopies:
                            // Copies is parsed as a short, so values above 32767 fail and keep the
                            // earlier count.
                            if (short.TryParse (
                                text, out var messageSettingsCopies))
                                profile.TaskPrint.MessagePrintSettings.Copies = messageSettingsCopies;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsCollate:
                            profile.TaskPrint.MessagePrintSettings.Collate = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsDuplex:
                            // Duplex is the System.Drawing.Printing enum, so names such as
                            // "Simplex", "Vertical", "Horizontal" or "Default" parse.
                            if (Enum.TryParse (
                                text, out System.Drawing.Printing.Duplex messageSettingsDuplex))
                                profile.TaskPrint.MessagePrintSettings.Duplex = messageSettingsDuplex;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPrintRange:
                            // PrintRange is the System.Drawing.Printing enum, so names such as
                            // "AllPages" or "SomePages" parse.
                            if (Enum.TryParse (
                                text, out System.Drawing.Printing.PrintRange messageSettingsPrintRange))
                                profile.TaskPrint.MessagePrintSettings.PrintRange = messageSettingsPrintRange;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPrintToFile:
                            profile.TaskPrint.MessagePrintSettings.PrintToFile = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPrinterName:
                            // The printer name is stored as text. No check here confirms that such
                            // a printer exists.
                            profile.TaskPrint.MessagePrintSettings.PrinterName = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsColor:
                            profile.TaskPrint.MessagePrintSettings.Color = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsLandscape:
                            profile.TaskPrint.MessagePrintSettings.Landscape = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsMarginsLeft:
                            // A new Margins object is built with only the left side from the cell,
                            // and the other three sides are copied from the current Margins. The
                            // four margin columns can therefore come in any order and combine:
                            // existing 100,100,100,100 and "50" give Left 50 with the rest still
                            // 100. Margins must already be set, since the other sides are read
                            // from it.
                            if (int.TryParse (
                                text, out var messageSettingsMarginsLeft))
                                profile.TaskPrint.MessagePrintSettings.Margins
                                    = new System.Drawing.Printing.Margins
                                    {
                                        Left = messageSettingsMarginsLeft,
                                        Right = profile.TaskPrint.MessagePrintSettings.Margins.Right,
                                        Top = profile.TaskPrint.MessagePrintSettings.Margins.Top,
                                        Bottom = profile.TaskPrint.MessagePrintSettings.Margins.Bottom
                                    };
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsMarginsRight:
                            // Same rebuild as for the left side, but only Right comes from the
                            // cell.
                            if (int.TryParse (
                                text, out var messageSettingsMarginsRight))
                                profile.TaskPrint.MessagePrintSettings.Margins
                                    = new System.Drawing.Printing.Margins
                                    {
                                        Left = profile.TaskPrint.MessagePrintSettings.Margins.Left,
                                        Right = messageSettingsMarginsRight,
                                        Top = profile.TaskPrint.MessagePrintSettings.Margins.Top,
                                        Bottom = profile.TaskPrint.MessagePrintSettings.Margins.Bottom
                                    };
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsMarginsTop:
                            // Same rebuild, with only Top taken from the cell.
                            if (int.TryParse (
                                text, out var messageSettingsMarginsTop))
                                profile.TaskPrint.MessagePrintSettings.Margins
                                    = new System.Drawing.Printing.Margins
                                    {
                                        Left = profile.TaskPrint.MessagePrintSettings.Margins.Left,
                                        Right = profile.TaskPrint.MessagePrintSettings.Margins.Right,
                                        Top = messageSettingsMarginsTop,
                                        Bottom = profile.TaskPrint.MessagePrintSettings.Margins.Bottom
                                    };
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsMarginsBottom:
                            // Same rebuild, with only Bottom taken from the cell.
                            if (int.TryParse (
                                text, out var messageSettingsMarginsBottom))
                                profile.TaskPrint.MessagePrintSettings.Margins
                                    = new System.Drawing.Printing.Margins
                                    {
                                        Left = profile.TaskPrint.MessagePrintSettings.Margins.Left,
                                        Right = profile.TaskPrint.MessagePrintSettings.Margins.Right,
                                        Top = profile.TaskPrint.MessagePrintSettings.Margins.Top,
                                        Bottom = messageSettingsMarginsBottom
                                    };
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPaperSizeHeight:
                            // ??= creates a PaperSize only when none exists yet, so the height,
                            // name, raw kind and width columns all write into the same object,
                            // whatever their order.
                            if (int.TryParse (
                                text, out var messageSettingsPaperSizeHeight))
                                (profile.TaskPrint.MessagePrintSettings.PaperSize ??= new System.Drawing.Printing.PaperSize()).Height = messageSettingsPaperSizeHeight;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPaperSizePaperName:
                            (profile.TaskPrint.MessagePrintSettings.PaperSize ??= new System.Drawing.Printing.PaperSize()).PaperName = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPaperSizeRawKind:
                            // The raw kind is stored as any integer. The number is not checked
                            // against a known paper kind.
                            if (int.TryParse (
                                text, out var messageSettingsPaperSizeRawKind))
                                (profile.TaskPrint.MessagePrintSettings.PaperSize ??= new System.Drawing.Printing.PaperSize()).RawKind = messageSettingsPaperSizeRawKind;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPaperSizeWidth:
                            if (int.TryParse (
                                text, out var messageSettingsPaperSizeWidth))
                                (profile.TaskPrint.MessagePrintSettings.PaperSize ??= new System.Drawing.Printing.PaperSize()).Width = messageSettingsPaperSizeWidth;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPaperSourceRawKind:
                            // PaperSource is created on first use, like PaperSize, so raw kind and
                            // source name end up on one object.
                            if (int.TryParse (
                                text, out var messageSettingsPaperSourceRawKind))
                                (profile.TaskPrint.MessagePrintSettings.PaperSource ??= new System.Drawing.Printing.PaperSource()).RawKind = messageSettingsPaperSourceRawKind;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPaperSourceSourceName:
                            (profile.TaskPrint.MessagePrintSettings.PaperSource ??= new System.Drawing.Printing.PaperSource()).SourceName = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPrinterResolutionKind:
                            // PrinterResolution is created on first use, so Kind, X and Y from
                            // separate columns combine on one object.
                            if (Enum.TryParse (
                                text, out System.Drawing.Printing.PrinterResolutionKind messageSettingsPrinterResolutionKind))
                                (profile.TaskPrint.MessagePrintSettings.PrinterResolution ??= new System.Drawing.Printing.PrinterResolution()).Kind = messageSettingsPrinterResolutionKind;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPrinterResolutionX:
                            if (int.TryParse (
                                text, out var messageSettingsPrinterResolutionX))
                                (profile.TaskPrint.MessagePrintSettings.PrinterResolution ??= new System.Drawing.Printing.PrinterResolution()).X = messageSettingsPrinterResolutionX;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPrinterResolutionY:
                            if (int.TryParse (
                                text, out var messageSettingsPrinterResolutionY))
                                (profile.TaskPrint.MessagePrintSettings.PrinterResolution ??= new System.Drawing.Printing.PrinterResolution()).Y = messageSettingsPrinterResolutionY;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPageRangeRange:
                            // Unlike PaperSize, PageRange is not created here. It must already
                            // exist on the settings object.
                            if (Enum.TryParse (
                                text,
                                out PageRange.Ranges messageSettingsPageRangeRange))
                                profile.TaskPrint.MessagePrintSettings.PageRange.Range = messageSettingsPageRangeRange;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPageRangeFromPageRelation:
                            if (Enum.TryParse (
                                text,
                                out PageRange.Relations messageSettingsPageRangeFromPageRelation))
                                profile.TaskPrint.MessagePrintSettings.PageRange.FromPageRelation = messageSettingsPageRangeFromPageRelation;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPageRangeFromPage:
                            // From and to pages and their relations are stored as given. Nothing
                            // checks that FromPage is not above ToPage.
                            if (int.TryParse (
                                text, out var messageSettingsPageRangeFromPage))
                                profile.TaskPrint.MessagePrintSettings.PageRange.FromPage = messageSettingsPageRangeFromPage;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPageRangeToPageRelation:
                            if (Enum.TryParse (
                                text,
                                out PageRange.Relations messageSettingsPageRangeToPageRelation))
                                profile.TaskPrint.MessagePrintSettings.PageRange.ToPageRelation = messageSettingsPageRangeToPageRelation;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPageRangeToPage:
                            if (int.TryParse (
                                text, out var messageSettingsPageRangeToPage))
                                profile.TaskPrint.MessagePrintSettings.PageRange.ToPage = messageSettingsPageRangeToPage;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintMessageSettingsPageRangeMinNumberOfPages:
                            // The minimum page count follows the same rule as the other integer
                            // columns: text that does not parse leaves the earlier value.
                            if (int.TryParse (
                                text, out var messageSettingsPageRangeMinNumberOfPages))
                                profile.TaskPrint.MessagePrintSettings.PageRange.MinNumberOfPages = messageSettingsPageRangeMinNumberOfPages;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsAutoRotate:
                            // The attachment print settings repeat the message print settings
                            // column for column, plus three attachment-only flags.
                            if (Enum.TryParse (
                                text, out PagePrintSettings.AutoRotateOptions attachmentSettingsAutoRotateOption))
                                profile.TaskPrint.AttachmentPrintSettings.AutoRotateOption
                                    = attachmentSettingsAutoRotateOption;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsAutoCenterContent:
                            profile.TaskPrint.AttachmentPrintSettings.AutoCenterContent = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPrintSizeModeOption:
                            if (Enum.TryParse (
                                text, out PagePrintSettings.PrintSizeModeOptions attachmentSettingsPrintSizeModeOption))
                                profile.TaskPrint.AttachmentPrintSettings.PrintSizeModeOption
                                    = attachmentSettingsPrintSizeModeOption;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsScalingInPercent:
                            if (int.TryParse (
                                text, out var attachmentSettingsScalingInPercentInt))
                                profile.TaskPrint.AttachmentPrintSettings.ScalingInPercent
                                    = attachmentSettingsScalingInPercentInt;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPrintOnlyOneAttachmentPerName:
                            // Attachment-only flag, stored with the "1"-only rule.
                            profile.TaskPrint.AttachmentPrintSettings.PrintOnlyOneAttachmentPerName = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsShrinkOversizedImages:
                            profile.TaskPrint.AttachmentPrintSettings.ShrinkOversizedImages = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPrintImagesInActualSize:
                            profile.TaskPrint.AttachmentPrintSettings.PrintImagesInActualSize = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsCopies:
                            // Like the message copies, this is parsed as a short, so a value above
                            // 32767 leaves the earlier count.
                            if (short.TryParse (
                                text, out var attachmentSettingsCopies))
                                profile.TaskPrint.AttachmentPrintSettings.Copies = attachmentSettingsCopies;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsCollate:
                            profile.TaskPrint.AttachmentPrintSettings.Collate = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsDuplex:
                            if (Enum.TryParse (
                                text, out System.Drawing.Printing.Duplex attachmentSettingsDuplex))
                                profile.TaskPrint.AttachmentPrintSettings.Duplex = attachmentSettingsDuplex;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPrintRange:
                            if (Enum.TryParse (
                                text, out System.Drawing.Printing.PrintRange attachmentSettingsPrintRange))
                                profile.TaskPrint.AttachmentPrintSettings.PrintRange = attachmentSettingsPrintRange;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPrintToFile:
                            profile.TaskPrint.AttachmentPrintSettings.PrintToFile = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPrinterName:
                            profile.TaskPrint.AttachmentPrintSettings.PrinterName = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsColor:
                            profile.TaskPrint.AttachmentPrintSettings.Color = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsLandscape:
                            profile.TaskPrint.AttachmentPrintSettings.Landscape = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsMarginsLeft:
                            // Same rebuild as the message margins. Only Left comes from the cell,
                            // and the other three sides come from the current attachment Margins,
                            // which must already be set.
                            if (int.TryParse (
                                text, out var attachmentSettingsMarginsLeft))
                                profile.TaskPrint.AttachmentPrintSettings.Margins
                                    = new System.Drawing.Printing.Margins
                                    {
                                        Left = attachmentSettingsMarginsLeft,
                                        Right = profile.TaskPrint.AttachmentPrintSettings.Margins.Right,
                                        Top = profile.TaskPrint.AttachmentPrintSettings.Margins.Top,
                                        Bottom = profile.TaskPrint.AttachmentPrintSettings.Margins.Bottom
                                    };
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsMarginsRight:
                            // Only Right comes from the cell, and the rest is copied from the
                            // current attachment margins.
                            if (int.TryParse (
                                text, out var attachmentSettingsMarginsRight))
                                profile.TaskPrint.AttachmentPrintSettings.Margins
                                    = new System.Drawing.Printing.Margins
                                    {
                                        Left = profile.TaskPrint.AttachmentPrintSettings.Margins.Left,
                                        Right = attachmentSettingsMarginsRight,
                                        Top = profile.TaskPrint.AttachmentPrintSettings.Margins.Top,
                                        Bottom = profile.TaskPrint.AttachmentPrintSettings.Margins.Bottom
                                    };
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsMarginsTop:
                            // Only Top comes from the cell, and the rest is copied from the
                            // current attachment margins.
                            if (int.TryParse (
                                text, out var attachmentSettingsMarginsTop))
                                profile.TaskPrint.AttachmentPrintSettings.Margins
                                    = new System.Drawing.Printing.Margins
                                    {
                                        Left = profile.TaskPrint.AttachmentPrintSettings.Margins.Left,
                                        Right = profile.TaskPrint.AttachmentPrintSettings.Margins.Right,
                                        Top = attachmentSettingsMarginsTop,
                                        Bottom = profile.TaskPrint.AttachmentPrintSettings.Margins.Bottom
                                    };
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsMarginsBottom:
                            // Only Bottom comes from the cell, and the rest is copied from the
                            // current attachment margins.
                            if (int.TryParse (
                                text, out var attachmentSettingsMarginsBottom))
                                profile.TaskPrint.AttachmentPrintSettings.Margins
                                    = new System.Drawing.Printing.Margins
                                    {
                                        Left = profile.TaskPrint.AttachmentPrintSettings.Margins.Left,
                                        Right = profile.TaskPrint.AttachmentPrintSettings.Margins.Right,
                                        Top = profile.TaskPrint.AttachmentPrintSettings.Margins.Top,
                                        Bottom = attachmentSettingsMarginsBottom
                                    };
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPaperSizeHeight:
                            // Creates the attachment PaperSize on first use, so the attachment
                            // paper columns combine on one object.
                            if (int.TryParse (
                                text, out var attachmentSettingsPaperSizeHeight))
                                (profile.TaskPrint.AttachmentPrintSettings.PaperSize ??= new System.Drawing.Printing.PaperSize()).Height = attachmentSettingsPaperSizeHeight;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPaperSizePaperName:
                            (profile.TaskPrint.AttachmentPrintSettings.PaperSize ??= new System.Drawing.Printing.PaperSize()).PaperName = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPaperSizeRawKind:
                            if (int.TryParse (
                                text, out var attachmentSettingsPaperSizeRawKind))
                                (profile.TaskPrint.AttachmentPrintSettings.PaperSize ??= new System.Drawing.Printing.PaperSize()).RawKind = attachmentSettingsPaperSizeRawKind;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPaperSizeWidth:
                            if (int.TryParse (
                                text, out var attachmentSettingsPaperSizeWidth))
                                (profile.TaskPrint.AttachmentPrintSettings.PaperSize ??= new System.Drawing.Printing.PaperSize()).Width = attachmentSettingsPaperSizeWidth;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPaperSourceRawKind:
                            // Attachment PaperSource, created on first use like the message one.
                            if (int.TryParse (
                                text, out var attachmentSettingsPaperSourceRawKind))
                                (profile.TaskPrint.AttachmentPrintSettings.PaperSource ??= new System.Drawing.Printing.PaperSource()).RawKind = attachmentSettingsPaperSourceRawKind;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPaperSourceSourceName:
                            (profile.TaskPrint.AttachmentPrintSettings.PaperSource ??= new System.Drawing.Printing.PaperSource()).SourceName = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPrinterResolutionKind:
                            // Attachment PrinterResolution, created on first use so Kind, X and Y
                            // share one object.
                            if (Enum.TryParse (
                                text, out System.Drawing.Printing.PrinterResolutionKind attachmentSettingsPrinterResolutionKind))
                                (profile.TaskPrint.AttachmentPrintSettings.PrinterResolution ??= new System.Drawing.Printing.PrinterResolution()).Kind = attachmentSettingsPrinterResolutionKind;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPrinterResolutionX:
                            if (int.TryParse (
                                text, out var attachmentSettingsPrinterResolutionX))
                                (profile.TaskPrint.AttachmentPrintSettings.PrinterResolution ??= new System.Drawing.Printing.PrinterResolution()).X = attachmentSettingsPrinterResolutionX;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPrinterResolutionY:
                            if (int.TryParse (
                                text, out var attachmentSettingsPrinterResolutionY))
                                (profile.TaskPrint.AttachmentPrintSettings.PrinterResolution ??= new System.Drawing.Printing.PrinterResolution()).Y = attachmentSettingsPrinterResolutionY;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPageRangeRange:
                            // The attachment PageRange must already exist, because it is not
                            // created here.
                            if (Enum.TryParse (
                                text,
                                out PageRange.Ranges attachmentSettingsPageRangeRange))
                                profile.TaskPrint.AttachmentPrintSettings.PageRange.Range = attachmentSettingsPageRangeRange;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPageRangeFromPageRelation:
                            if (Enum.TryParse (
                                text,
                                out PageRange.Relations attachmentSettingsPageRangeFromPageRelation))
                                profile.TaskPrint.AttachmentPrintSettings.PageRange.FromPageRelation = attachmentSettingsPageRangeFromPageRelation;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPageRangeFromPage:
                            if (int.TryParse (
                                text, out var attachmentSettingsPageRangeFromPage))
                                profile.TaskPrint.AttachmentPrintSettings.PageRange.FromPage = attachmentSettingsPageRangeFromPage;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPageRangeToPageRelation:
                            if (Enum.TryParse (
                                text,
                                out PageRange.Relations attachmentSettingsPageRangeToPageRelation))
                                profile.TaskPrint.AttachmentPrintSettings.PageRange.ToPageRelation = attachmentSettingsPageRangeToPageRelation;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPageRangeToPage:
                            if (int.TryParse (
                                text, out var attachmentSettingsPageRangeToPage))
                                profile.TaskPrint.AttachmentPrintSettings.PageRange.ToPage = attachmentSettingsPageRangeToPage;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintAttachmentSettingsPageRangeMinNumberOfPages:
                            if (int.TryParse (
                                text, out var attachmentSettingsPageRangeMinNumberOfPages))
                                profile.TaskPrint.AttachmentPrintSettings.PageRange.MinNumberOfPages = attachmentSettingsPageRangeMinNumberOfPages;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintZIPPrintZipArchives:
                            // The print task's ZIP manager has fewer columns than the attachment
                            // task's. Only the print switch, password and filters are read.
                            profile.TaskPrint.ZipManager.PrintZipArchives = text == "1";
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintZIPPassword:
                            // Encrypted with AESEncryption.Encrypt and the same constant key as
                            // the attachment task password. The encrypted-password column below
                            // stores its text as is, and the later column wins.
                            profile.TaskPrint.ZipManager.Password =
                            AESEncryption.Encrypt (text, "ZIP_PASSWORD_KEY_PLACEHOLDER");
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintZIPEncryptedPassword:
                            profile.TaskPrint.ZipManager.Password = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintZIPFilterForFilename:
                            profile.TaskPrint.ZipManager.FilterForFilename = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintZIPFilterForFilenameDNC:
                            profile.TaskPrint.ZipManager.FilterForFilenameDNC = text;
                            break;

                        case ColumnInfo.ProfileProperties.TaskPrintZIPEvaluateLeadingAndTrailingSpaces:
                            profile.TaskPrint.ZipManager.EvaluateLeadingAndTrailingSpaces = text == "1";
                            break;

                        #endregion TaskPrint
                    }
                }

                // Every row appends exactly three forward items, in slot order, even when none of
                // their columns were present and the items are empty.
                profile.EmailManager.ForwardItems.Add (forwardItem1);
                profile.EmailManager.ForwardItems.Add (forwardItem2);
                profile.EmailManager.ForwardItems.Add (forwardItem3);

                // The profile is only buffered here. Nothing is stored until Save runs and all of
                // its checks pass.
                _importedProfiles.Add (profile);
            }
        }

        /// <summary>
        /// The checks run in a fixed order, and the first one that fails shows its message and
        /// returns, so nothing is stored. The batch is either stored whole or not at all. For
        /// example, if one of three profiles has MoveEmail on with no destination, none of the
        /// three is saved.
        /// </summary>
        public void Save ()
        {
            // With an empty buffer, the stored profiles are not even loaded.
            if (!_importedProfiles.Any ()) { return; }

            // profiles imported with a task option, but lacking valid directory
            if (_importedProfiles.
                Any (p => p.TaskSaveAttachments.Active && string.IsNullOrWhiteSpace (p.TaskSaveAttachments.StorageManager.FixedPath)))
            {
                // Shown when any active attachment task has a blank fixed path. The text comes
                // from GlobalStringsCSVProfile.VerzeichnisDarfNichtLeerSein.
                MessageBox.Show (GlobalStringsCSVProfile.VerzeichnisDarfNichtLeerSein, SharedGlobalStrings.Fehler,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returning here also means the next check only sees active attachment profiles
                // whose FixedPath is not blank. Its Contains call therefore never runs on a null
                // path, and swapping the two checks would lose that.
                return;
            }
            // profiles imported with invalid directory containing variables
            if (_importedProfiles.
                Any (p => p.TaskSaveAttachments.Active && p.TaskSaveAttachments.StorageManager.FixedPath.Contains ("<")))
            {
                // Any "<" in the fixed path counts, whatever follows it. Such placeholder text is
                // allowed in other storage fields, but this check refuses it in the base path.
                MessageBox.Show (GlobalStringsCSVProfile.BasisverzeichnisDarfKeinePlatzhalter,
                    SharedGlobalStrings.Fehler,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // profiles imported with task option, but lacking valid filename
            if (_importedProfiles.
                Any (p => p.TaskSaveEmails.Active && string.IsNullOrWhiteSpace (p.TaskSaveEmails.StorageManager.Filename)))
            {
                // Only the email task's file name is required here. An empty attachment file name
                // is not checked.
                MessageBox.Show (GlobalStringsCSVProfile.DateinameDarfNichtLeerSein, SharedGlobalStrings.Fehler,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // profiles imported with movement option, but lacking valid folder (target)
            if (_importedProfiles.
                Any (p => p.EmailManager.MoveEmail && string.IsNullOrWhiteSpace (p.EmailManager.MoveDestination)))
            {
                // Checked only when the move flag is on. A destination without the flag is
                // accepted.
                MessageBox.Show (GlobalStringsCSVProfile.NeuerEmailOrdnerDarfNichtLeerSein, SharedGlobalStrings.Fehler,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // All stops at the first profile that fails, and the && chain stops at the first
            // filter pair that fails within it. Since VerifyFilter shows its own message, at most
            // one filter message appears. The pairs are checked in this order: sender name, sender
            // address, subject, file name, recipient name, recipient address, message header,
            // email path, body.
            var filterVerified = _importedProfiles.
                All (p =>
                VerifyFilter (p.Filter.SenderName, p.Filter.SenderNameDNC,
                SharedGlobalStrings.Absendername, p.Filter.EvaluateLeadingAndTrailingSpaces) &&
                VerifyFilter (p.Filter.SenderAddress, p.Filter.SenderAddressDNC,
                SharedGlobalStrings.Absenderadresse, p.Filter.EvaluateLeadingAndTrailingSpaces) &&
                VerifyFilter (p.Filter.Subject, p.Filter.SubjectDNC,
                SharedGlobalStrings.Betreff, p.Filter.EvaluateLeadingAndTrailingSpaces) &&
                VerifyFilter (p.Filter.Filename, p.Filter.FilenameDNC,
                SharedGlobalStrings.Dateiname, p.Filter.EvaluateLeadingAndTrailingSpaces) &&
                VerifyFilter (p.Filter.RecipientName, p.Filter.RecipientNameDNC,
                SharedGlobalStrings.Empfängername, p.Filter.EvaluateLeadingAndTrailingSpaces) &&
                VerifyFilter (p.Filter.RecipientAddress, p.Filter.RecipientAddressDNC,
                SharedGlobalStrings.Empfängeradresse, p.Filter.EvaluateLeadingAndTrailingSpaces) &&
                VerifyFilter (p.Filter.MessageHeader, p.Filter.MessageHeaderDNC,
                GlobalStringsCSVProfile.Nachrichtenkopf, p.Filter.EvaluateLeadingAndTrailingSpaces) &&
                VerifyFilter (p.Filter.EmailPath, p.Filter.EmailPathDNC,
                GlobalStringsCSVProfile.EmailPfad, p.Filter.EvaluateLeadingAndTrailingSpaces) &&
                VerifyFilter (p.Filter.Body, p.Filter.BodyDNC,
                GlobalStringsCSVProfile.Nachrichtentext, p.Filter.EvaluateLeadingAndTrailingSpaces));
            if (!filterVerified)
            {
                // No message here: the failing VerifyFilter call already showed one naming the
                // filter.
                return;
            }

            // profiles imported with task option, but without observed folders
            if (_importedProfiles.
                Any (p =>
                (p.TaskSaveAttachments.Active || p.TaskSaveEmails.Active || p.TaskPrint.Active)
                && !p.FolderManager.CheckedFoldersList.Any ()))
            {
                // A profile with any of the three tasks active must have at least one monitored
                // folder from the folder column. A profile without tasks may have none.
                MessageBox.Show (GlobalStringsCSVProfile.DieListeDerÜberwachten,
                    SharedGlobalStrings.Fehler, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // profiles imported with notification option, but without recipients
            if (_importedProfiles.
                Any (p =>
                (p.Notification.NotifyOnSuccess && string.IsNullOrWhiteSpace (p.Notification.RecipientsOnSuccess))
                || (p.Notification.NotifyOnError && string.IsNullOrWhiteSpace (p.Notification.RecipientsOnError))
                || (p.Notification.NotifyOnNoMatch && string.IsNullOrWhiteSpace (p.Notification.RecipientsOnNoMatch))
                || (p.Notification.NotifyOnMissingAttachments && string.IsNullOrWhiteSpace
                    (p.Notification.RecipientsOnMissingAttachments))))
            {
                // One message covers all four notify flags. The user is not told which flag or
                // which profile has no recipients.
                MessageBox.Show (GlobalStringsCSVProfile.DieListeDerBenachrichtigungsempfängerDarf,
                    SharedGlobalStrings.Fehler, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // profiles imported with replacement, zip unpacking but zip archive not stored
            if (_importedProfiles.
                Any (p => p.TaskSaveAttachments.Active
                && p.EmailManager.ReplaceExtractedAttachments
                && p.TaskSaveAttachments.ZipManager.UnpackZipArchives
                && !p.TaskSaveAttachments.ZipManager.StoreZipArchive))
            {
                // Refuses the combination of an active attachment task, replacement of extracted
                // attachments and ZIP unpacking without storing the ZIP archive. Turning off any
                // one of the first three, or turning on storing, lets the import pass this check.
                MessageBox.Show (GlobalStringsCSVProfile.ZipAuslagerungNurWenn, SharedGlobalStrings.Fehler,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // going to save all
            var existingProfiles = Profiles.Load ();
            // The stored collection is loaded only after every check has passed. Each imported
            // profile is added with the same creation date the instance was built with, and the
            // collection is then saved once for the whole batch.
            _importedProfiles.ForEach (p => existingProfiles.Add (p, _profileCreationDate));
            existingProfiles.Save ();
        }

        /// <summary>
        /// Returns every data row as an array of cells. Rows may differ in length, since the parser
        /// returns what each line holds. No exception reaches the caller: errors are logged, shown
        /// in a message, and the rows read up to that point are returned.
        /// </summary>
        public static List<string[]> ReadFromCSVFile ( CSVSettings settings )
        {
            // Rows are added as they are read. After an error midway the caller still gets the
            // rows before it, and after an error on opening it gets an empty list.
            var result = new List<string[]> ();
            try
            {
                // FileMode.Open requires the file to already exist. A missing file throws and ends
                // up in the catch below. The file is opened for reading only and shared, so a
                // read-only file or one still open in another program can be read. The
                // StreamReader owns the file stream, so disposing the reader also closes the file.
                using (TextReader reader = new StreamReader (File.Open (
                    settings.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.Default))
                {
                    // CsvParser is set up with the current culture. Its delimiter is then replaced
                    // with the one from the settings.
                    var parser = new CsvParser (reader, System.Globalization.CultureInfo.CurrentCulture);
                    // The settings hold the delimiter as a single value, turned into a string for
                    // CsvHelper. For example, ';' becomes ";".
                    parser.Configuration.Delimiter = settings.Delimiter.ToString ();
                    if (settings.FirstRowContainsCaptions)         // ignore first row containing captions
                    {
                        // The caption row is read and thrown away. On an empty file this returns
                        // null, and the loop below then ends at once with no rows.
                        parser.Read ();
                    }
                    while (true)
                    {
                        // CsvParser.Read returns null at the end of the input, which is the only
                        // way this loop ends.
                        var record = parser.Read ();
                        if (record == null) { break; }
                        // A row is kept when at least one cell is not empty. ",,," is dropped,
                        // while " ,," is kept because a space is not empty here.
                        if (record.Any (c => !string.IsNullOrEmpty (c)))
                        {
                            result.Add (record);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with an empty second argument before the user sees the
                // message, so the log has the full exception even though the dialog shows only its
                // message text.
                ErrorLog.Instance.Add (new ErrorLogItem (ex, ""));
                MessageBox.Show (GlobalStringsCSVProfile.FehlerBeimLesenDerCsvDatei + ": " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Checks one contains/does-not-contain pair. Each half goes through
        /// Filter.GetContainsValidPlaceHolders with the profile's evaluate-spaces flag. Returns
        /// true only when both halves pass. If the contains text fails, the DNC text is not
        /// checked.
        /// </summary>
        internal static bool VerifyFilter ( string filterTextC, string filterTextDNC, string filterDescription,
            bool evaluateLeadingAndTrailingSpaces )
        {
            if (!Filter.GetContainsValidPlaceHolders (filterTextC, evaluateLeadingAndTrailingSpaces) ||
                !Filter.GetContainsValidPlaceHolders (filterTextDNC, evaluateLeadingAndTrailingSpaces))
            {
                // The message starts with the filter's description in quotes and then the text
                // from GlobalStringsCSVProfile.RegexUndEinfacherText. Save relies on this message
                // being shown here, because it returns without showing one of its own.
                MessageBox.Show ("Filter \"" + filterDescription + "\":" + Environment.NewLine + Environment.NewLine +
                    GlobalStringsCSVProfile.RegexUndEinfacherText, SharedGlobalStrings.Fehler,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }
    }
}
