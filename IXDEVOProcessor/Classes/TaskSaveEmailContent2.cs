/*
 * Saves mail content with the profile loop on the outside and the mail sets on the inside. Each
 * active Save Emails profile that passes the date, folder and catch-up checks runs over all
 * Outlook items, then all RDO items. For each item, allowNullAttachment is worked out from that
 * profile's filters and the item's attachment count. The local RunSaveEmailsTask then saves once
 * without an attachment, or tries the attachments until one saves, and afterwards clears the mail
 * and attachment fields on taskObjects. RunTask saves through the profile's storage managers and
 * reports every outcome to AfterTaskFinished.
 */
using Redemption;
using System;
using System.Collections.Generic;
using System.Linq;
using CysaVik;
using CysaVik.Classes;

namespace IXDEVOProcessor.Classes
{
    internal class TaskSaveEmailContent2 : Task
    {
        public TaskSaveEmailContent2(ProcessData processData) : base(processData) { }

        public void ProcessItem(
            TaskObjects taskObjects, 
            DateTime detectedDate,
            EmailAttachmentSetsO emailAttachmentSetsO, 
            EmailAttachmentSetsRDO emailAttachmentSetsRDO) {

            taskObjects.TaskType = CysaVik.Task.Types.SaveEmail;

            // Run each active Save Emails profile.
            foreach (var profile in _processData.Profiles.Where(p => p.TaskSaveEmails.Active)) {

                // Ignore a profile if it was created after run processes started (typically due to a tool running due to a prior item).
                if (_processData.ProcessType == ProcessedItem.ItemProcessType.Regular && profile.CreationTime > detectedDate) {
                    // Only Regular runs apply this date check; Subsequent runs let every profile
                    // take part.
                    continue;
                }

                // Ensure email directory is what the current profile should look at.
                if (_processData.ProfilePaths[profile.Id].Any(f => f.Equals(taskObjects.EmailFolderPath, StringComparison.CurrentCultureIgnoreCase))) {

                    // If dealing with a processed email, make sure it hasn't been processd by the current profile.
                    if (_processData.ProcessType == ProcessedItem.ItemProcessType.Subsequent) {
                        // The latest save entry of this profile's latest processed record decides:
                        // Success or Error is skipped when the matching catch-up option is on, and
                        // anything else runs again.
                        ProcessedItem processedItem = (_processData.EmailInfo.ProcessedItems.Where(p => p.ProfileId == profile.Id)).LastOrDefault();
                        if (processedItem != null) {
                            TaskDataSaveEmails item = processedItem.DataListSaveEmails.LastOrDefault();
                            if (item != null) {
                                if ((_processData.CatchUpInfo.IgnorePreviouslySuccessfullyProcessedItems && item.ProcessStatus == TaskData.TaskProcessStatus.Success) ||
                                    (_processData.CatchUpInfo.IgnoreItemsWithPreviousErrors && item.ProcessStatus == TaskData.TaskProcessStatus.Error)) {

                                    // Skipping here skips every item of both sets for this
                                    // profile.
                                    _processData.EmailWasIgnored = true;
                                    continue;
                                }
                            }
                        }
                    }

                    // Both flags depend only on the profile, so they are computed once per
                    // profile, and each item's attachment count picks which one applies. ByFaf
                    // also requires an empty FilenameDNC; Wat does not.
                    bool allowNullAttachmentByFaf = (!profile.TaskSaveEmails.StorageManager.GetUsesFileNameProperties()) && String.IsNullOrEmpty(profile.Filter.Filename) &&
                        String.IsNullOrEmpty(profile.Filter.FilenameDNC) && (profile.Filter.FileSize.Operator == FileSizeFilter.ComparisonOperators.None);
                    bool allowNullAttachmentWat = (!profile.TaskSaveEmails.StorageManager.GetUsesFileNameProperties()) && String.IsNullOrEmpty(profile.Filter.Filename) &&
                        (profile.Filter.FileSize.Operator == FileSizeFilter.ComparisonOperators.None);

                    // Save email contents
                    taskObjects.Profile = profile;

                    // Each item goes straight to RunSaveEmailsTask; this method makes no
                    // mail-filter or embedded-message check of its own.
                    if (emailAttachmentSetsO != null) {
                        foreach (var item in emailAttachmentSetsO.Items) {
                            // This runs inside the profile loop, so an EmailInfo is looked up for
                            // every item under every profile.
                            taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(item.Email, item.Attachments, _processData.EmailInfo.OriginalEmailFolderPath, -1));
                            taskObjects.EMail = item.Email;
                            // Because && binds tighter than ||, the ByFaf flag applies when the
                            // item has attachments and Wat when it has none. For example, an item
                            // with 3 attachments under a profile with FilenameDNC set gives false,
                            // so each attachment is tried.
                            var allowNullAttachment = item.Attachments.Count > 0 && allowNullAttachmentByFaf || item.Attachments.Count == 0 && allowNullAttachmentWat;
                            RunSaveEmailsTask(item.Attachments, null, allowNullAttachment);
                        }
                    }

                    // emailAttachmentSetsRDO should be null when emailAttachmentSetsO is not null.
                    if (emailAttachmentSetsRDO != null) {
                        foreach (var item in emailAttachmentSetsRDO.Items) {
                            taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(item.Email, item.Attachments, _processData.EmailInfo.OriginalEmailFolderPath, -1));
                            taskObjects.OriginalEMailRDO = item.OriginalEmail;
                            taskObjects.EMailRDO = item.Email;
                            var allowNullAttachment = item.Attachments.Count > 0 && allowNullAttachmentByFaf || item.Attachments.Count == 0 && allowNullAttachmentWat;
                            RunSaveEmailsTask(null, item.Attachments, allowNullAttachment);
                        }
                    }

                    // This return leaves ProcessItem entirely, so the remaining profiles are
                    // skipped for every item, all of which this profile has already handled.
                    if (profile.StopProcessingAfterApplying && _processData.GetEmailHasBeenProcessedByProfile(profile.Id)) {
                        return;
                    }
                }
            }

            void RunSaveEmailsTask(List<Microsoft.Office.Interop.Outlook.Attachment> attachmentsO, List<RDOAttachment> attachmentsRDO, bool allowNullAttachment) {
                // Saving email contents is done in different ways, depending on what type of email/attachment we are dealing with, the way the current profile works, etc. Here, these values are set to
                // make sure the code below works as expected.

                if (allowNullAttachment) {
                    RunTask(taskObjects, true);
                }
                else {
                    // Stops at the first attachment for which RunTask saved anything; an empty
                    // list runs nothing and records nothing.
                    if (attachmentsO != null) {
                        foreach (Microsoft.Office.Interop.Outlook.Attachment attachmentO in attachmentsO) {
                            taskObjects.Attachment = attachmentO;
                            if (RunTask(taskObjects, false)) {
                                break;
                            }
                        }
                    }
                    if (attachmentsRDO != null) {
                        foreach (RDOAttachment attachmentRDO in attachmentsRDO) {
                            taskObjects.AttachmentRDO = attachmentRDO;
                            if (RunTask(taskObjects, false)) {
                                break;
                            }
                        }
                    }
                }

                // Cleared after every item, so the next item, under this or a later profile, does
                // not inherit this mail or attachment; the loops above set the mail again before
                // each call.
                taskObjects.AttachmentRDO = null;
                taskObjects.Attachment = null;
                taskObjects.OriginalEMailRDO = null;
                taskObjects.EMailRDO = null;
                taskObjects.EMail = null;
            }
        }

        /// <summary>
        /// Returns true when any storage manager's save succeeded; each manager's outcome is
        /// recorded, and NoMatch is recorded when none is yielded.
        /// </summary>
        private bool RunTask(TaskObjects taskObjects, bool allowNullAttachment) {
            bool saved = false;
            try {
                string parentFolderNameToStopAt = taskObjects.Profile.TaskSaveEmails.StorageManager.ParentFolderNameToStopAt;
                MailWrapper mailWrapper = new MailWrapper(taskObjects, parentFolderNameToStopAt, true);
                List<StorageManager> storageManagers = taskObjects.Profile.TaskSaveEmails.StorageManager.GetStorageManagers(mailWrapper);
                if (storageManagers.Any() == false) {
                    TaskDataSaveEmails item = new TaskDataSaveEmails { FileType = taskObjects.Profile.TaskSaveEmails.FileType, ProcessStatus = TaskData.TaskProcessStatus.NoMatch };
                    _processData.AfterTaskFinished(taskObjects, item);
                }
                else {
                    foreach (StorageManager storageManager in storageManagers) {
                        taskObjects.StorageManager = storageManager;
                        TaskDataSaveEmails taskDataSaveEmails = new TaskDataSaveEmails { FileType = taskObjects.Profile.TaskSaveEmails.FileType };
                        if (FileWriter.Save(taskObjects, taskDataSaveEmails, allowNullAttachment)) {
                            saved = true;
                        }
                        _processData.AfterTaskFinished(taskObjects, taskDataSaveEmails);
                    }
                }
            }
            catch (Exception ex) {
                // An exception stops the remaining managers, and the result keeps whatever was
                // saved before it.
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
            return saved;
        }
    }
}
