/*
 * Evaluates profiles that have no save-attachment, save-email or print task active, and records a
 * result for each as if a task had run. ProcessItem applies the same creation-time, folder and
 * catch-up gates as the print task. It then evaluates at most one attachment set of each kind, the
 * first one the profile's embedded-message setting allows. The local processItem fills the shared
 * TaskObjects and calls RunTask either once per set or once per attachment. RunTask turns the
 * combined mail and attachment filter result into a Success or NoMatch record.
 */
using CysaVik;
using CysaVik.Classes;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXDEVOProcessor.Classes
{
    /// <summary>
    /// For profiles with no active save or print task, this only checks whether the mail and its
    /// attachments pass the profile filters, and records Success or NoMatch.
    /// </summary>
    public class TaskPseudoProcessing : Task
    {
        #region Constructors

        public TaskPseudoProcessing(ProcessData processData)
            : base(processData)
        {
        }

        #endregion

        #region Public methods

        #region ProcessItem

        /// <summary>
        /// Takes the same inputs as the print task: taskObjects.EmailFolderPath must be set, either
        /// set collection may be null, and detectedDate matters only in Regular processing.
        /// </summary>
        public void ProcessItem(TaskObjects taskObjects, DateTime detectedDate, EmailAttachmentSetsO emailAttachmentSetsO, EmailAttachmentSetsRDO emailAttachmentSetsRDO)
        {
            taskObjects.TaskType = CysaVik.Task.Types.PseudoProcessing;

            // Loop through profiles with no tasks active
            foreach (Profile profile in this._processData.Profiles.Where(p => !p.TaskSaveAttachments.Active
                                                                              && !p.TaskSaveEmails.Active
                                                                              && !p.TaskPrint.Active))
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
                        // The profile is skipped when its newest pseudo-processing result is
                        // Success or Error and the matching catch-up option is on. EmailWasIgnored
                        // then stays set for the whole mail.
                        ProcessedItem processedItem = this._processData.EmailInfo.ProcessedItems.Where(p => p.ProfileId == profile.Id).LastOrDefault();
                        if (processedItem != null)
                        {
                            TaskDataPseudoProcessing taskDataPseudoProcessing = processedItem.DataListPseudoProcessing.LastOrDefault();
                            if (taskDataPseudoProcessing != null)
                            {
                                if ((this._processData.CatchUpInfo.IgnorePreviouslySuccessfullyProcessedItems
                                      && taskDataPseudoProcessing.ProcessStatus == TaskData.TaskProcessStatus.Success)
                                    || (this._processData.CatchUpInfo.IgnoreItemsWithPreviousErrors
                                         && taskDataPseudoProcessing.ProcessStatus == TaskData.TaskProcessStatus.Error))
                                {
                                    this._processData.EmailWasIgnored = true;
                                    continue;
                                }
                            }
                        }
                    }

                    bool messageEmbeddedHandlingAtLeastEmail = profile.EmbeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsMessage ||
                                                               profile.EmbeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsAttachmentAndMessage;
                    // Here a file size filter counts as a filter: any size operator other than
                    // None makes both flags false. Example: with no name filters but a size limit
                    // and two attachments, each attachment is checked in turn instead of making
                    // one check for the set.
                    bool allFiltersEmpty = string.IsNullOrEmpty(profile.Filter.Filename) && string.IsNullOrEmpty(profile.Filter.FilenameDNC) &&
                                           profile.Filter.FileSize.Operator == FileSizeFilter.ComparisonOperators.None;
                    bool firstFilterEmpty = string.IsNullOrEmpty(profile.Filter.Filename) && profile.Filter.FileSize.Operator == FileSizeFilter.ComparisonOperators.None;

                    taskObjects.Profile = profile;

                    if (emailAttachmentSetsO != null)
                    {
                        foreach (EmailAttachmentSetO emailAttachmentSetO in emailAttachmentSetsO.Items)
                        {
                            if (!messageEmbeddedHandlingAtLeastEmail && emailAttachmentSetO.EmailIsEmbedded)
                            {
                                continue;
                            }

                            // Check DNC and email filters
                            bool allowNullAttachment = false;
                            // The mail filter is checked per set in RunTask against this
                            // EmailInfo, not once up front against the whole mail.
                            taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(emailAttachmentSetO.Email, emailAttachmentSetO.Attachments, this._processData.EmailInfo.OriginalEmailFolderPath, -1, true));
                            taskObjects.EMail = emailAttachmentSetO.Email;

                            bool allFiltersEmptyAndAttachmentsExist = (emailAttachmentSetO.Attachments.Count > 0 && allFiltersEmpty);
                            bool firstFilterEmptyAndAttachmentsDontExist = (emailAttachmentSetO.Attachments.Count == 0 && firstFilterEmpty);

                            // Allow processing null attachments if first filter empty and no attachments exist
                            if (allFiltersEmptyAndAttachmentsExist || firstFilterEmptyAndAttachmentsDontExist)
                            {
                                allowNullAttachment = true;
                            }

                            processItem(emailAttachmentSetO.Attachments, null, allowNullAttachment);
                            // Only the first set that is not skipped as embedded is evaluated;
                            // later O sets are never checked.
                            break;
                        }
                    }

                    // Evaluated independently of the O sets, so when both kinds are supplied each
                    // contributes one evaluation.
                    if (emailAttachmentSetsRDO != null)
                    {
                        foreach (EmailAttachmentSetRDO emailAttachmentSetRDO in emailAttachmentSetsRDO.Items)
                        {
                            if (!messageEmbeddedHandlingAtLeastEmail && emailAttachmentSetRDO.EmailIsEmbedded)
                            {
                                continue;
                            }

                            // Check DNC and email filters
                            bool allowNullAttachment = false;
                            taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(emailAttachmentSetRDO.Email, emailAttachmentSetRDO.Attachments, this._processData.EmailInfo.OriginalEmailFolderPath, -1, true));
                            taskObjects.OriginalEMailRDO = emailAttachmentSetRDO.OriginalEmail;
                            // A non-null EMailRDO makes RunTask use the RDO overload of
                            // IsValidAttachment.
                            taskObjects.EMailRDO = emailAttachmentSetRDO.Email;

                            bool allFiltersEmptyAndAttachmentsExist = (emailAttachmentSetRDO.Attachments.Count > 0 && allFiltersEmpty);
                            bool firstFilterEmptyAndAttachmentsDontExist = (emailAttachmentSetRDO.Attachments.Count == 0 && firstFilterEmpty);

                            // Allow processing null attachments if first filter empty and no attachments exist
                            if (allFiltersEmptyAndAttachmentsExist || firstFilterEmptyAndAttachmentsDontExist)
                            {
                                allowNullAttachment = true; 
                            }
                            
                            processItem(null, emailAttachmentSetRDO.Attachments, allowNullAttachment);
                            break;
                        }
                    }

                    // Tested after both kinds of set, and the return skips all remaining profiles
                    // once this profile has handled the mail.
                    if (profile.StopProcessingAfterApplying)
                    {
                        if (this._processData.GetEmailHasBeenProcessedByProfile(profile.Id))
                        {
                            return;
                        }
                    }
                }
            }

            #region Local methods

            // Runs one filter check for the whole set when allowNullAttachment is true. Otherwise
            // it checks each attachment until one passes. At most one passing record is made per
            // set, but every failing attachment before it is recorded as NoMatch.
            void processItem(List<Attachment> attachmentsO, List<RDOAttachment> attachmentsRDO, bool allowNullAttachment)
            {
                // Loop through attachments or single null attachment
                // Run TaskPseudoProcessing if necessary
                if (allowNullAttachment)
                {
                    // One check stands for the whole set, and no attachment is assigned for it.
                    this.RunTask(taskObjects, true);
                }
                else
                {
                    if (attachmentsO != null)
                    {
                        foreach (Attachment attachment in attachmentsO)
                        {
                            taskObjects.Attachment = attachment;
                            if (this.RunTask(taskObjects, false))
                            {
                                break; // Break if filter check succeeded
                            }
                        }
                        
                    }
                    if (attachmentsRDO != null)
                    {
                        foreach (RDOAttachment attachment in attachmentsRDO)
                        {
                            taskObjects.AttachmentRDO = attachment;
                            if (this.RunTask(taskObjects, false))
                            {
                                break; // Break if filter check succeeded
                            }
                        }
                    }
                }

                // Clears the set's objects so that the next profile starts clean. A null EMailRDO
                // also sends RunTask to the Outlook overload until it is set again.
                taskObjects.AttachmentRDO = null;
                taskObjects.Attachment = null;
                taskObjects.OriginalEMailRDO = null;
                taskObjects.EMailRDO = null;
                taskObjects.EMail = null;
            }

            #endregion
        }

        #region Private methods

        /// <summary>
        /// Returns true only when both the mail filter and the attachment filter pass; the
        /// attachment filter is not run when the mail fails. On an exception the result stays
        /// false, and if the exception comes before AfterTaskFinished no record is made.
        /// </summary>
        private bool RunTask(TaskObjects taskObjects, bool allowNullAttachment)
        {
            bool filterCheckResult = false;

            try
            {
                // Start TaskPseudoProcessing
                TaskDataPseudoProcessing taskData = new TaskDataPseudoProcessing();

                bool filterCheckResultMail = taskObjects.Profile.Filter.IsValidMail(taskObjects.EmailInfo);

                bool filterCheckResultFilename = true;
                if (filterCheckResultMail)
                {
                    // Check attachment filters
                    if (taskObjects.EMailRDO != null)
                    {
                        // A non-null EMailRDO selects the Redemption overload with AttachmentRDO;
                        // otherwise the Outlook overload receives both the email and the
                        // Attachment.
                        filterCheckResultFilename = taskObjects.Profile.Filter.IsValidAttachment(taskObjects.AttachmentRDO, taskObjects.Profile.EmbeddedMessageHandling, allowNullAttachment);
                    }
                    else
                    {
                        filterCheckResultFilename = taskObjects.Profile.Filter.IsValidAttachment(taskObjects.EMail, taskObjects.Attachment, taskObjects.Profile.EmbeddedMessageHandling, allowNullAttachment);
                    }
                }

                filterCheckResult = filterCheckResultMail && filterCheckResultFilename;

                taskData.ProcessStatus = filterCheckResult ? TaskData.TaskProcessStatus.Success : TaskData.TaskProcessStatus.NoMatch;
                // Derived from the status, so the returned value always matches what is recorded.
                filterCheckResult = taskData.ProcessStatus == TaskData.TaskProcessStatus.Success;

                this._processData.AfterTaskFinished(taskObjects, taskData);
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            return filterCheckResult;
        }

        #endregion

        #endregion

        #endregion
    }
}
