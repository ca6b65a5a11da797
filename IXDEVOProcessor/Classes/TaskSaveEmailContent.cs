/*
 * Saves mail content for each active Save Emails profile, handling Outlook mail sets first and
 * Redemption (RDO) sets second. For each mail item, ProcessItem fills the shared taskObjects and
 * calls the local RunSaveEmailsTask. That function walks the profiles and applies the date,
 * folder, embedded-message, catch-up and mail-filter checks. A profile that passes either saves
 * once with no attachment, or tries the attachments one by one until one save succeeds. RunTask
 * performs each save through every storage manager the profile yields and reports every outcome to
 * AfterTaskFinished.
 */
using CysaVik;
using Redemption;
using System;
using System.Collections.Generic;
using System.Linq;
using CysaVik.Classes;

namespace IXDEVOProcessor.Classes
{
    internal class TaskSaveEmailContent : Task
    {
        public TaskSaveEmailContent(ProcessData processData) : base(processData) { }

        public void ProcessItem(
            TaskObjects taskObjects, 
            DateTime detectedDate,
            EmailAttachmentSetsO emailAttachmentSetsO, 
            EmailAttachmentSetsRDO emailAttachmentSetsRDO
        ) {
            // taskObjects is shared across every message and profile, so its fields are set again
            // each time and cleared at the end. A ZIP entry left by the attachment task is cleared
            // so that the mail is not named after it.
            taskObjects.TaskType = CysaVik.Task.Types.SaveEmail;
            taskObjects.ZipEntry = null;

            // Both sets may be given, and each item in them runs through all profiles.
            if (emailAttachmentSetsO != null) {
                foreach (var item in emailAttachmentSetsO.Items) {
                    // The EmailInfo built here is the one Filter.IsValidMail tests for each
                    // profile below.
                    taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(item.Email, item.Attachments, _processData.EmailInfo.OriginalEmailFolderPath, -1));
                    taskObjects.EMail = item.Email;
                    RunSaveEmailsTask(item.Attachments, null, item.EmailIsEmbedded);
                }
            }
            if (emailAttachmentSetsRDO != null) {
                foreach (var item in emailAttachmentSetsRDO.Items) {
                    taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(item.Email, item.Attachments, _processData.EmailInfo.OriginalEmailFolderPath, -1));
                    taskObjects.OriginalEMailRDO = item.OriginalEmail;
                    taskObjects.EMailRDO = item.Email;
                    RunSaveEmailsTask(null, item.Attachments, item.EmailIsEmbedded);
                }
            }


            taskObjects.AttachmentRDO = null;
            taskObjects.Attachment = null;
            taskObjects.OriginalEMailRDO = null;
            taskObjects.EMailRDO = null;
            taskObjects.EMail = null;

            void RunSaveEmailsTask(List<Microsoft.Office.Interop.Outlook.Attachment> attachmentsO, List<RDOAttachment> attachmentsRDO, bool emailIsEmbedded) {
                // When both lists are given, the Outlook list wins; with neither, the count is 0,
                // which selects the no-attachment rule in allowNullAttachment below.
                int attachmentCount = (attachmentsO != null ? attachmentsO.Count : attachmentsRDO != null ? attachmentsRDO.Count : 0);

                // Run each active Save Emails profile.
                foreach (var profile in _processData.Profiles.Where(p => p.TaskSaveEmails.Active)) {

                    // Ignore a profile if it was created after run processes started (typically due to a tool running due to a prior item).
                    if (_processData.ProcessType == ProcessedItem.ItemProcessType.Regular && profile.CreationTime > detectedDate) {
                        // Only Regular runs apply this date check, so in a Subsequent run older
                        // and newer profiles alike take part.
                        continue;
                    }

                    // Ensure email directory is what the current profile should look at.
                    if (_processData.ProfilePaths[profile.Id].Any(f => f.Equals(taskObjects.EmailFolderPath, StringComparison.CurrentCultureIgnoreCase))) {

                        // Ignore embedded items if required.
                        if (!emailIsEmbedded ||
                            profile.EmbeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsMessage || 
                            profile.EmbeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsAttachmentAndMessage) {

                            // If dealing with a processed email, make sure it hasn't been processd by the current profile.
                            if (_processData.ProcessType == ProcessedItem.ItemProcessType.Subsequent) {
                                // Only this profile's latest processed record counts, and only its
                                // latest save entry decides. Success is skipped when catch-up
                                // ignores successes, and Error is skipped when it ignores errors;
                                // any other status, or no record at all, runs the profile again.
                                ProcessedItem processedItem = (_processData.EmailInfo.ProcessedItems.Where(p => p.ProfileId == profile.Id)).LastOrDefault();
                                if (processedItem != null) {
                                    TaskDataSaveEmails item = processedItem.DataListSaveEmails.LastOrDefault();
                                    if (item != null) {
                                        if ((_processData.CatchUpInfo.IgnorePreviouslySuccessfullyProcessedItems && item.ProcessStatus == TaskData.TaskProcessStatus.Success) ||
                                            (_processData.CatchUpInfo.IgnoreItemsWithPreviousErrors && item.ProcessStatus == TaskData.TaskProcessStatus.Error)) {

                                            _processData.EmailWasIgnored = true;
                                            continue;
                                        }
                                    }
                                }
                            }

                            // A single save without an attachment is allowed only when nothing in
                            // the profile depends on one: the storage path uses no file-name
                            // properties, and there is no file-name filter and no size filter.
                            // With attachments present, FilenameDNC must also be empty; with none,
                            // it is not checked.
                            bool allowNullAttachmentByFaf = (!profile.TaskSaveEmails.StorageManager.GetUsesFileNameProperties()) && String.IsNullOrEmpty(profile.Filter.Filename) &&
                                String.IsNullOrEmpty(profile.Filter.FilenameDNC) && (profile.Filter.FileSize.Operator == FileSizeFilter.ComparisonOperators.None);
                            bool allowNullAttachmentWat = (!profile.TaskSaveEmails.StorageManager.GetUsesFileNameProperties()) && String.IsNullOrEmpty(profile.Filter.Filename) &&
                                (profile.Filter.FileSize.Operator == FileSizeFilter.ComparisonOperators.None);
                            // Example: take a profile whose only filter is FilenameDNC and whose
                            // storage ignores file names. A mail with 0 attachments is saved once
                            // without one, while a mail with 2 attachments goes through the
                            // per-attachment loops.
                            bool allowNullAttachment = (attachmentCount > 0 && allowNullAttachmentByFaf) || (attachmentCount == 0 && allowNullAttachmentWat);

                            // Save email contents
                            taskObjects.Profile = profile;


                            // Ensure email matches profile.
                            if (!taskObjects.Profile.Filter.IsValidMail(taskObjects.EmailInfo)) {
                                // A mail that fails the profile's mail filter is still recorded,
                                // with NoMatch.
                                TaskDataSaveEmails item = new TaskDataSaveEmails { FileType = taskObjects.Profile.TaskSaveEmails.FileType, ProcessStatus = TaskData.TaskProcessStatus.NoMatch };
                                _processData.AfterTaskFinished(taskObjects, item);
                            }
                            else if (allowNullAttachment) {
                                RunTask(taskObjects, true);
                            }
                            else {
                                // Attachments are tried in order, stopping at the first one for
                                // which RunTask saved anything; if none saves, each is tried and
                                // recorded. An empty list runs nothing and records nothing.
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
                            // Cleared after each profile so the next profile, including its
                            // no-attachment save, does not see the last attachment tried here.
                            taskObjects.AttachmentRDO = null;
                            taskObjects.Attachment = null;

                            // This return leaves only the local function, so later profiles are
                            // skipped for this item while ProcessItem goes on to the next item.
                            if (profile.StopProcessingAfterApplying && _processData.GetEmailHasBeenProcessedByProfile(profile.Id)) {
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when at least one storage manager's save succeeded. Each manager gets its
        /// own TaskDataSaveEmails, and every outcome goes to AfterTaskFinished; when none is
        /// yielded, one NoMatch record is written instead.
        /// </summary>
        private bool RunTask(TaskObjects taskObjects, bool allowNullAttachment) {
            bool saved = false;
            try {
                string parentFolderNameToStopAt = taskObjects.Profile.TaskSaveEmails.StorageManager.ParentFolderNameToStopAt;
                // The wrapper is built from the current state of taskObjects, so the profile, mail
                // and attachment must already be set.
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
                // An exception ends the loop: managers already handled keep their records and
                // their share of saved, and the rest are not tried.
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
            return saved;
        }
    }
}
