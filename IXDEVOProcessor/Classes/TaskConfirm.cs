using System;
using System.Collections.Generic;
using System.Linq;
using CysaVik;
using CysaVik.Classes;
using CysaVik.Classes.Options;
using Microsoft.Office.Interop.Outlook;
using Redemption;

namespace IXDEVOProcessor.Classes
{
    /// <summary>
    /// Clicks the confirmation link of a mail for every profile whose confirm task is active, by
    /// web request or by browser as the options say. Each attempt is recorded through
    /// AfterTaskFinished; the link is clicked at most once per message and profile.
    /// </summary>
    internal class TaskConfirm : Task
    {
        public TaskConfirm(ProcessData processData) : base(processData) { }

        /// <summary>
        /// Uses the same folder, creation-date and catch-up checks as the other tasks. Embedded
        /// messages count only when the profile treats them as messages.
        /// </summary>
        public void ProcessItem(TaskObjects taskObjects, DateTime detectedDate, EmailAttachmentSetsO emailAttachmentSetsO, EmailAttachmentSetsRDO emailAttachmentSetsRDO)
        {
            taskObjects.TaskType = CysaVik.Task.Types.Confirm;

            foreach (Profile profile in _processData.Profiles.Where(p => p.TaskConfirm.Active))
            {
                // A profile created after the mail was detected does not apply to new mail.
                if (_processData.ProcessType == ProcessedItem.ItemProcessType.Regular && profile.CreationTime > detectedDate) continue;
                if (!_processData.ProfilePaths[profile.Id].Any(f => f.Equals(taskObjects.EmailFolderPath, StringComparison.CurrentCultureIgnoreCase))) continue;

                // Catch-up skips mails whose last confirmation by this profile succeeded or failed,
                // as the catch-up settings ask.
                if (_processData.ProcessType == ProcessedItem.ItemProcessType.Subsequent)
                {
                    TaskDataConfirm lastTaskData = _processData.EmailInfo.ProcessedItems.Where(p => p.ProfileId == profile.Id).LastOrDefault()?.DataListConfirm?.LastOrDefault();
                    if (lastTaskData != null &&
                        ((_processData.CatchUpInfo.IgnorePreviouslySuccessfullyProcessedItems && lastTaskData.ProcessStatus == TaskData.TaskProcessStatus.Success) ||
                         (_processData.CatchUpInfo.IgnoreItemsWithPreviousErrors && lastTaskData.ProcessStatus == TaskData.TaskProcessStatus.Error)))
                    {
                        _processData.EmailWasIgnored = true;
                        continue;
                    }
                }

                bool embeddedAsMessage = profile.EmbeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsMessage ||
                                         profile.EmbeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsAttachmentAndMessage;
                // Without attachment filters the mail is checked once without an attachment.
                bool allFiltersEmpty = string.IsNullOrEmpty(profile.Filter.Filename) && string.IsNullOrEmpty(profile.Filter.FilenameDNC) &&
                                       profile.Filter.FileSize.Operator == FileSizeFilter.ComparisonOperators.None;
                bool firstFilterEmpty = string.IsNullOrEmpty(profile.Filter.Filename) && profile.Filter.FileSize.Operator == FileSizeFilter.ComparisonOperators.None;

                taskObjects.Profile = profile;

                if (emailAttachmentSetsO != null)
                {
                    foreach (EmailAttachmentSetO set in emailAttachmentSetsO.Items.Where(s => embeddedAsMessage || !s.EmailIsEmbedded))
                    {
                        taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(set.Email, set.Attachments, _processData.EmailInfo.OriginalEmailFolderPath, -1, true));
                        taskObjects.EMail = set.Email;
                        bool allowNullAttachment = set.Attachments.Count > 0 ? allFiltersEmpty : firstFilterEmpty;
                        Confirm(taskObjects, allowNullAttachment ? null : set.Attachments, null);
                    }
                }

                if (emailAttachmentSetsRDO != null)
                {
                    foreach (EmailAttachmentSetRDO set in emailAttachmentSetsRDO.Items.Where(s => embeddedAsMessage || !s.EmailIsEmbedded))
                    {
                        taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(set.Email, set.Attachments, _processData.EmailInfo.OriginalEmailFolderPath, -1, true));
                        taskObjects.OriginalEMailRDO = set.OriginalEmail;
                        taskObjects.EMailRDO = set.Email;
                        bool allowNullAttachment = set.Attachments.Count > 0 ? allFiltersEmpty : firstFilterEmpty;
                        Confirm(taskObjects, null, allowNullAttachment ? null : set.Attachments);
                    }
                }

                if (profile.StopProcessingAfterApplying && _processData.GetEmailHasBeenProcessedByProfile(profile.Id)) return;
            }
        }

        /// <summary>
        /// With no attachment list, the message is confirmed without an attachment; otherwise the
        /// attachments are tried until one passes the filters, so the link is clicked once.
        /// </summary>
        private void Confirm(TaskObjects taskObjects, List<Attachment> attachmentsO, List<RDOAttachment> attachmentsRDO)
        {
            if (attachmentsO == null && attachmentsRDO == null)
            {
                RunTask(taskObjects, true);
            }
            else
            {
                foreach (Attachment attachment in attachmentsO ?? new List<Attachment>())
                {
                    taskObjects.Attachment = attachment;
                    if (RunTask(taskObjects, false)) break;
                }
                foreach (RDOAttachment attachment in attachmentsRDO ?? new List<RDOAttachment>())
                {
                    taskObjects.AttachmentRDO = attachment;
                    if (RunTask(taskObjects, false)) break;
                }
            }

            // Clears the per-set references so the next set or profile starts without stale objects.
            taskObjects.AttachmentRDO = null;
            taskObjects.Attachment = null;
            taskObjects.OriginalEMailRDO = null;
            taskObjects.EMailRDO = null;
            taskObjects.EMail = null;
        }

        /// <summary>
        /// Runs the confirmer and records its result. True once the filters passed and the link was
        /// tried, whatever its outcome; exceptions are logged and count as false.
        /// </summary>
        private bool RunTask(TaskObjects taskObjects, bool allowNullAttachment)
        {
            try
            {
                TaskDataConfirm taskData = new TaskDataConfirm();
                if (Options.Instance.Processing.ConfirmationMethod == OptionsProcessing.ConfirmationMethods.ViaWebRequest)
                    new ConfirmerOfTypeWebRequest().Confirm(taskObjects, taskData, allowNullAttachment);
                else
                    new ConfirmerOfTypeBrowser().Confirm(taskObjects, taskData, allowNullAttachment);
                _processData.AfterTaskFinished(taskObjects, taskData);
                return taskData.ProcessStatus != TaskData.TaskProcessStatus.NoMatch;
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                return false;
            }
        }
    }
}
