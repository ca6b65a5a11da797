/*
 * Prints a mail for each print-enabled profile that applies to it. The message of each attachment
 * set is printed first when message printing is on, then each attachment, with valid archives
 * unpacked so that their entries print one by one. ProcessItem walks the profiles in order and
 * gates each one by creation time, folder, earlier catch-up results and the mail filter. It then
 * hands each print job to RunTask through the shared TaskObjects, whose email and attachment
 * fields it sets before the call and clears or resets afterwards. RunTask prints inline or on a
 * time-limited extra thread and passes each finished job to the process data's AfterTaskFinished.
 */
using CysaVik;
using CysaVik.Classes;
using Ionic.Zip;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;

namespace IXDEVOProcessor.Classes
{
    /// <summary>
    /// Declares no fields of its own; profiles, folder paths, the mail being handled and result
    /// recording all come from the process data held by the base class.
    /// </summary>
    internal class TaskPrint : Task
    {
        #region Constructors

        public TaskPrint(ProcessData processData)
            : base(processData)
        {
        }

        #endregion

        #region Public methods

        #region ProcessItem

        /// <summary>
        /// The caller must set taskObjects.EmailFolderPath, since it is matched against each
        /// profile's paths. Either set collection may be null, and that kind of set is then
        /// skipped. detectedDate only matters in Regular processing, where a profile created after
        /// it does not apply.
        /// </summary>
        public void ProcessItem(TaskObjects taskObjects, DateTime detectedDate, EmailAttachmentSetsO emailAttachmentSetsO, EmailAttachmentSetsRDO emailAttachmentSetsRDO)
        {
            taskObjects.TaskType = CysaVik.Task.Types.Print;
            // Shared by every profile in this call. With PrintOnlyOneAttachmentPerName, a name
            // printed under one profile is skipped by a later profile that also has the option.
            // Names are compared exactly, case included, by the default string comparer. Archive
            // entries never pass through this set.
            HashSet<string> printedAttachmentNames = new HashSet<string>();

            // Loop through profiles with TaskPrint.Active
            foreach (Profile profile in this._processData.Profiles.Where(p => p.TaskPrint.Active))
            {
                // Check file name
                // Discard filter check if ProcessType is SpecificDate or SpecificDateRange
                // Check profile folders
                if ((this._processData.ProcessType != ProcessedItem.ItemProcessType.Regular
                     || profile.CreationTime <= detectedDate) &&
                    this._processData.ProfilePaths[profile.Id].Any(f => f.Equals(taskObjects.EmailFolderPath, StringComparison.CurrentCultureIgnoreCase)))
                {

                    // Check if email has already been processed
                    // Discard check if ProcessType is SpecificDate or SpecificDateRange
                    // Check item process status
                    if (this._processData.ProcessType == ProcessedItem.ItemProcessType.Subsequent)
                    {
                        // Only the newest record for this profile, and at 55 its newest print
                        // result, can cause a skip. A mail this profile never handled, or one with
                        // no print data, goes on to the checks below.
                        ProcessedItem processedItem = this._processData.EmailInfo.ProcessedItems.Where(p => p.ProfileId == profile.Id).LastOrDefault();
                        if (processedItem != null)
                        {
                            TaskDataPrint taskDataPrint = processedItem.DataListPrint.LastOrDefault();
                            if (taskDataPrint != null)
                            {
                                if ((this._processData.CatchUpInfo.IgnorePreviouslySuccessfullyProcessedItems
                                      && taskDataPrint.ProcessStatus == TaskData.TaskProcessStatus.Success)
                                    || (this._processData.CatchUpInfo.IgnoreItemsWithPreviousErrors
                                         && taskDataPrint.ProcessStatus == TaskData.TaskProcessStatus.Error))
                                {
                                    // The flag stays set on the shared process data. The continue
                                    // skips only this profile, so later profiles may still print
                                    // the mail.
                                    this._processData.EmailWasIgnored = true;
                                    continue;
                                }
                            }
                        }
                    }

                    // Unless the profile treats embedded messages as messages, sets marked
                    // EmailIsEmbedded are skipped in both the message pass and the attachment
                    // pass.
                    bool messageEmbeddedHandlingAtLeastEmail = profile.EmbeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsMessage ||
                                                               profile.EmbeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsAttachmentAndMessage;
                    // Only the two name filters count here; a file size filter does not affect
                    // either flag.
                    bool allFiltersEmpty = string.IsNullOrEmpty(profile.Filter.Filename) && string.IsNullOrEmpty(profile.Filter.FilenameDNC);
                    bool firstFilterEmpty = string.IsNullOrEmpty(profile.Filter.Filename);

                    taskObjects.Profile = profile;

                    // Check mail filters (on the mail itself: taskObjects.EmailInfo may still hold
                    // the last set of an earlier profile or task, such as an embedded message)
                    if (!taskObjects.Profile.Filter.IsValidMail(this._processData.EmailInfo))
                    {
                        // A mail that fails the filter is still recorded once as NoMatch. The type
                        // and printer are taken from the message settings when message printing is
                        // on, otherwise from the attachment settings.
                        TaskDataPrint taskData = new TaskDataPrint()
                        {
                            Type = profile.TaskPrint.PrintMessage ? TaskDataPrint.Types.Message : TaskDataPrint.Types.Attachment,
                            PrinterName = profile.TaskPrint.PrintMessage ? profile.TaskPrint.MessagePrintSettings.PrinterName : profile.TaskPrint.AttachmentPrintSettings.PrinterName,
                            ProcessStatus = TaskData.TaskProcessStatus.NoMatch
                        };
                        // Records the miss directly, without trying to print. The continue also
                        // bypasses the StopProcessingAfterApplying check for this profile.
                        this._processData.AfterTaskFinished(taskObjects, taskData);
                        continue;
                    }

                    // Message pass: it covers all O sets and then all RDO sets, and it finishes
                    // before any attachment of this profile is printed.
                    if (profile.TaskPrint.PrintMessage)
                    {
                        if (emailAttachmentSetsO != null)
                        {
                            foreach (EmailAttachmentSetO emailAttachmentSetO in emailAttachmentSetsO.Items)
                            {
                                // Declared inside the loop, so it captures this profile and the
                                // shared taskObjects. With allowNullAttachment it makes one run
                                // with no attachment assigned. Otherwise it tries each attachment
                                // in turn and stops at the first run that returns true, while
                                // RunTask still records each earlier try. An empty list with
                                // allowNullAttachment false makes no run and no record for the
                                // set.
                                void printO(List<Attachment> attachmentsO, bool allowNullAttachment)
                                {
                                    TaskDataPrint taskData = new TaskDataPrint()
                                    {
                                        Type = TaskDataPrint.Types.Message,
                                        PrinterName = profile.TaskPrint.MessagePrintSettings.PrinterName,
                                        PrintSettings = profile.TaskPrint.MessagePrintSettings,
                                        UseCustomMessageFontSettings = profile.TaskPrint.UseCustomMessageFontSettings,
                                        MessageFontSettings = profile.TaskPrint.MessageFontSettings,
                                    };

                                    if (allowNullAttachment)
                                    {
                                        this.RunTask(taskObjects, taskData, true);
                                    }
                                    else
                                    {
                                        if (attachmentsO != null)
                                        {
                                            foreach (Attachment attachment in attachmentsO)
                                            {
                                                taskObjects.Attachment = attachment;
                                                if (this.RunTask(taskObjects, taskData, false))
                                                {
                                                    break; // Break if print succeeded
                                                }
                                            }
                                        }
                                    }

                                    // Clears the set's objects so that the next set, or the
                                    // attachment pass, does not inherit this set's email or
                                    // attachment.
                                    taskObjects.AttachmentRDO = null;
                                    taskObjects.Attachment = null;
                                    taskObjects.OriginalEMailRDO = null;
                                    taskObjects.EMailRDO = null;
                                    taskObjects.EMail = null;
                                }

                                if (!messageEmbeddedHandlingAtLeastEmail && emailAttachmentSetO.EmailIsEmbedded)
                                {
                                    continue;
                                }

                                // Check DNC and email filters
                                bool allowNullAttachment = false;
                                // Each set gets its own EmailInfo, built from the set's email and
                                // attachments and the folder of the mail being processed, then
                                // fetched from or added to the shared EmailInfos instance.
                                taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(emailAttachmentSetO.Email, emailAttachmentSetO.Attachments, this._processData.EmailInfo.OriginalEmailFolderPath, -1, true));
                                taskObjects.EMail = emailAttachmentSetO.Email;

                                // Example: with both name filters empty, a set with three
                                // attachments gets one run with no attachment instead of three.
                                // With only the DNC filter set and no attachments, the second flag
                                // still allows that single run. With a file name filter and no
                                // attachments, neither flag holds and nothing runs.
                                bool allFiltersEmptyAndAttachmentsExist = (emailAttachmentSetO.Attachments.Count > 0 && allFiltersEmpty);
                                bool firstFilterEmptyAndAttachmentsDontExist = (emailAttachmentSetO.Attachments.Count == 0 && firstFilterEmpty);

                                // Allow processing null attachments if first filter empty and no attachments exist
                                if (allFiltersEmptyAndAttachmentsExist || firstFilterEmptyAndAttachmentsDontExist)
                                {
                                    allowNullAttachment = true;
                                }

                                printO(emailAttachmentSetO.Attachments, allowNullAttachment);
                            }
                        }

                        // The RDO pass mirrors the O pass but fills the RDO fields of taskObjects
                        // instead of EMail.
                        if (emailAttachmentSetsRDO != null)
                        {
                            foreach (EmailAttachmentSetRDO emailAttachmentSetRDO in emailAttachmentSetsRDO.Items)
                            {
                                void printRDO(List<RDOAttachment> attachmentsRDO, bool allowNullAttachment)
                                {
                                    TaskDataPrint taskData = new TaskDataPrint()
                                    {
                                        Type = TaskDataPrint.Types.Message,
                                        PrinterName = profile.TaskPrint.MessagePrintSettings.PrinterName,
                                        PrintSettings = profile.TaskPrint.MessagePrintSettings,
                                        UseCustomMessageFontSettings = profile.TaskPrint.UseCustomMessageFontSettings,
                                        MessageFontSettings = profile.TaskPrint.MessageFontSettings,
                                    };

                                    if (allowNullAttachment)
                                    {
                                        this.RunTask(taskObjects, taskData, true);
                                    }
                                    else
                                    {
                                        if (attachmentsRDO != null)
                                        {
                                            foreach (RDOAttachment attachment in attachmentsRDO)
                                            {
                                                taskObjects.AttachmentRDO = attachment;
                                                if (this.RunTask(taskObjects, taskData, false))
                                                {
                                                    break; // Break if print succeeded
                                                }
                                            }
                                        }
                                    }

                                    taskObjects.AttachmentRDO = null;
                                    taskObjects.Attachment = null;
                                    taskObjects.OriginalEMailRDO = null;
                                    taskObjects.EMailRDO = null;
                                    taskObjects.EMail = null;
                                }

                                if (!messageEmbeddedHandlingAtLeastEmail && emailAttachmentSetRDO.EmailIsEmbedded)
                                {
                                    continue;
                                }

                                // Check DNC and email filters
                                bool allowNullAttachment = false;
                                taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(emailAttachmentSetRDO.Email, emailAttachmentSetRDO.Attachments, this._processData.EmailInfo.OriginalEmailFolderPath, -1, true));
                                taskObjects.OriginalEMailRDO = emailAttachmentSetRDO.OriginalEmail;
                                // A non-null EMailRDO makes RunTask's extra thread touch the
                                // Redemption session before printing.
                                taskObjects.EMailRDO = emailAttachmentSetRDO.Email;

                                bool allFiltersEmptyAndAttachmentsExist = (emailAttachmentSetRDO.Attachments.Count > 0 && allFiltersEmpty);
                                bool firstFilterEmptyAndAttachmentsDontExist = (emailAttachmentSetRDO.Attachments.Count == 0 && firstFilterEmpty);

                                // Allow processing null attachments if first filter empty and no attachments exist
                                if (allFiltersEmptyAndAttachmentsExist || firstFilterEmptyAndAttachmentsDontExist)
                                {
                                    allowNullAttachment = true;
                                }

                                printRDO(emailAttachmentSetRDO.Attachments, allowNullAttachment);
                            }
                        }

                        OutlookHelper.Collect(); // Call garbage collector to dispose automation objects
                    }

                    // Attachment pass: every attachment goes to processItem, and no run stops the
                    // loop early as it does for messages.
                    if (profile.TaskPrint.PrintAttachments)
                    {
                        if (emailAttachmentSetsO != null)
                        {
                            foreach (EmailAttachmentSetO emailAttachmentSetO in emailAttachmentSetsO.Items)
                            {
                                if (!messageEmbeddedHandlingAtLeastEmail && emailAttachmentSetO.EmailIsEmbedded)
                                {
                                    continue;
                                }

                                // Unlike the message pass, EMailRDO from earlier sets is not cleared
                                // here. Only the fields for this set are overwritten, and the
                                // attachment is cleared after the set, so that the next profile's
                                // message is not checked against it. The filters see this set's
                                // email, as in the message pass.
                                taskObjects.EMail = emailAttachmentSetO.Email;
                                taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(emailAttachmentSetO.Email, emailAttachmentSetO.Attachments, this._processData.EmailInfo.OriginalEmailFolderPath, -1, true));

                                // Reset for each set so that archive details from the previous set
                                // do not carry over to this set's attachments.
                                taskObjects.ZipEntry = null;
                                taskObjects.ZipArchiveName = null;

                                foreach (Attachment attachment in emailAttachmentSetO.Attachments)
                                {
                                    taskObjects.Attachment = attachment;
                                    // The attachment's FileName drives archive opening, the zip
                                    // archive name and the once-per-name check.
                                    processItem(attachment, null, attachment.FileName);
                                }
                                taskObjects.Attachment = null;
                            }
                        }

                        if (emailAttachmentSetsRDO != null)
                        {
                            foreach (EmailAttachmentSetRDO emailAttachmentSetRDO in emailAttachmentSetsRDO.Items)
                            {
                                if (!messageEmbeddedHandlingAtLeastEmail && emailAttachmentSetRDO.EmailIsEmbedded)
                                {
                                    continue;
                                }

                                // Sets the RDO email, so that RunTask prepares a Redemption
                                // session for these prints when it uses an extra thread.
                                taskObjects.EMailRDO = emailAttachmentSetRDO.Email;
                                taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(emailAttachmentSetRDO.Email, emailAttachmentSetRDO.Attachments, this._processData.EmailInfo.OriginalEmailFolderPath, -1, true));

                                taskObjects.ZipEntry = null;
                                taskObjects.ZipArchiveName = null;

                                foreach (RDOAttachment attachment in emailAttachmentSetRDO.Attachments)
                                {
                                    taskObjects.AttachmentRDO = attachment;
                                    processItem(null, attachment, attachment.FileName);
                                }
                                taskObjects.AttachmentRDO = null;
                            }
                        }
                    }

                    // Checked only after both passes, so a stopping profile still prints
                    // everything it matched. The return then skips all remaining profiles for this
                    // mail.
                    if (profile.StopProcessingAfterApplying)
                    {
                        if (this._processData.GetEmailHasBeenProcessedByProfile(profile.Id))
                        {
                            return;
                        }
                    }
                }

                #region Local methods

                // Declared in the profile loop body, so it sees this profile's ZipManager and
                // print settings and the shared printedAttachmentNames. A valid archive that opens
                // is expanded, and each non-directory entry from GetValidEntries becomes its own
                // Attachment-type job named after the entry. An archive that fails to open records
                // nothing. Any other attachment becomes one job, unless the once-per-name check
                // rejects it.
                void processItem(Attachment attachmentO, RDOAttachment attachmentRDO, string attachmentFileName)
                {
                    // Check if attachment is archive
                    if ((attachmentO != null && profile.TaskPrint.ZipManager.GetIsValidArchive(attachmentO))
                         || (attachmentRDO != null && profile.TaskPrint.ZipManager.GetIsValidArchive(attachmentRDO)))
                    {
                        // Open archive
                        if (profile.TaskPrint.ZipManager.OpenArchive(attachmentO, attachmentRDO, attachmentFileName))
                        {
                            // The finally closes the archive even if reading the entries throws,
                            // which leaves ZipManager free for the next attachment.
                            try
                            {
                                // Loop through zip file entries and process if file entry valid
                                taskObjects.ZipArchiveName = Path.GetFileNameWithoutExtension(attachmentFileName);
                                // ZipArchiveName is left set after the loop. It is reset only at
                                // the start of the next attachment set; the entry is reset below.
                                foreach (ZipEntry entry in profile.TaskPrint.ZipManager.GetValidEntries().Where(z => !z.IsDirectory))
                                {
                                    // The entry is set before its run so that the print uses the
                                    // entry rather than the outer attachment. Example: for an
                                    // attachment named invoices.zip, ZipArchiveName is invoices
                                    // for all of its entries.
                                    taskObjects.ZipEntry = entry;

                                    TaskDataPrint taskData = new TaskDataPrint()
                                    {
                                        Type = TaskDataPrint.Types.Attachment,
                                        AttachmentFileName = entry.FileName,
                                        PrinterName = profile.TaskPrint.AttachmentPrintSettings.PrinterName,
                                        PrintSettings = profile.TaskPrint.AttachmentPrintSettings,
                                        PlainTextFontSettings = profile.TaskPrint.PlainTextFontSettings,
                                    };
                                    // The result is ignored, so every valid entry is tried.
                                    this.RunTask(taskObjects, taskData, false);
                                }
                            }
                            finally
                            {
                                // Close archive
                                profile.TaskPrint.ZipManager.CloseArchive();
                                // A plain attachment after the archive is printed as itself.
                                taskObjects.ZipEntry = null;
                            }
                        }
                    }
                    else
                    {
                        // Example: two attachments named scan.pdf, in one mail or under a later
                        // profile with this option, print once. The second returns before any
                        // record is made. The name is added before printing, so even a failed
                        // print blocks later attachments with that name.
                        if (profile.TaskPrint.AttachmentPrintSettings.PrintOnlyOneAttachmentPerName)
                        {
                            if (printedAttachmentNames.Contains(attachmentFileName))
                            {
                                return;
                            }
                            printedAttachmentNames.Add(attachmentFileName);
                        }

                        TaskDataPrint taskData = new TaskDataPrint()
                        {
                            Type = TaskDataPrint.Types.Attachment,
                            AttachmentFileName = attachmentFileName,
                            PrinterName = profile.TaskPrint.AttachmentPrintSettings.PrinterName,
                            PrintSettings = profile.TaskPrint.AttachmentPrintSettings,
                            PlainTextFontSettings = profile.TaskPrint.PlainTextFontSettings,
                        };
                        // The result is ignored; each attachment is printed on its own.
                        this.RunTask(taskObjects, taskData, false);
                    }
                }

                #endregion
            }
        }

        #region Private methods

        /// <summary>
        /// Returns the result of Printer.Print, or false when it throws or the extra thread times
        /// out. After printing returns or the thread ends, the job is recorded whatever the
        /// outcome. An exception thrown in this method before that point is logged instead, and no
        /// record is made.
        /// </summary>
        private bool RunTask(TaskObjects taskObjects, TaskDataPrint taskData, bool allowNullAttachment)
        {
            bool printResult = false;

            try
            {
                // Start TaskPrint
                if (Options.Instance.Processing.UseExtraThread)
                {
                    // threadMethod is a local function that captures taskObjects, taskData,
                    // allowNullAttachment and printResult, and it hands its result back through
                    // the captured printResult.
                    Thread thread = new Thread(threadMethod);
                    // The apartment state must be set before Start, because it cannot be changed
                    // once the thread is running.
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    // A print still running after 60 seconds is aborted and awaited, so the result
                    // is recorded only once the thread no longer uses taskObjects or taskData;
                    // printResult then stays false.
                    if (!thread.Join(60000)) { thread.Abort(); thread.Join(); } // Wait for thread to complete with maximum duration of 60000 milliseconds (60 seconds, 1 minute)

                    // Thread entry point method using closure
                    void threadMethod()
                    {
                        if (taskObjects.EMailRDO != null)
                        {
                            // In case Redemption objects are referenced in Print.Print, we need an initialized Redemption session
                            _ = this._processData.SessionForThread;
                        }

                        printResult = Printer.Print(taskObjects, taskData, allowNullAttachment);
                    }
                }
                else
                {
                    printResult = Printer.Print(taskObjects, taskData, allowNullAttachment);
                }
                // Reached in both branches, only after the print has returned or the thread has
                // ended.
                this._processData.AfterTaskFinished(taskObjects, taskData);
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            return printResult;
        }

        #endregion

        #endregion

        #endregion
    }
}
