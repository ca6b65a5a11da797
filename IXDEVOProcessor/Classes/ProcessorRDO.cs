/*
 * Opens one received message through the Redemption session and takes it through the processing
 * steps. The constructor builds the task executors over the shared ProcessData, together with one
 * TaskObjects that holds the Outlook application, the session and a Word instance from
 * ProcessMonitor. Both are reused for every item, so ProcessItemById first resets the
 * item-specific parts. A message whose decryption failed gets only a failure record and a
 * notification. Otherwise its attachment sets are built and the active tasks run; when any profile
 * processed the message, the email managers (only without errors) and the auto replies follow.
 * Each opened message ends with its EmailInfo stored and flushed, and exceptions are logged, not
 * rethrown.
 */
using CysaVik;
using CysaVik.Classes;
using Redemption;
using System;
using System.Linq;
using Decryption.Version3;

namespace IXDEVOProcessor.Classes
{
    /// <summary>
    /// Redemption twin of ProcessorO: processes one new mail, read through the Redemption session,
    /// with all tasks, then runs the email managers, auto replies and notifications.
    /// </summary>
    internal partial class ProcessorRDO
    {
        /// <summary>
        /// The task executors are created once per processor and reused for every item, and each
        /// one works on the same _processData.
        /// </summary>
        private TaskSaveAttachments _taskSaveAttachments;
        private TaskSaveEmailContent _taskSaveEmailContent;
        private TaskPrint _taskPrint;
        private TaskConfirm _taskConfirm;
        private TaskPseudoProcessing _taskPseudoProcessing;
        private TaskObjects _taskObjects;
        /// <summary>
        /// Shared with every task; EmailInfo, ProcessedDate and LockedProfileIds are overwritten
        /// for each item.
        /// </summary>
        private ProcessData _processData;

        /// <summary>
        /// WordApplication is null when Word could not be started, because GetNewWordApplication
        /// logs the error and returns null in that case.
        /// </summary>
        public ProcessorRDO(ProcessData processData)
        {
            _processData = processData;
            _taskSaveAttachments = new TaskSaveAttachments(_processData);
            _taskSaveEmailContent = new TaskSaveEmailContent(_processData);
            _taskPrint = new TaskPrint(_processData);
            _taskConfirm = new TaskConfirm(_processData);
            _taskPseudoProcessing = new TaskPseudoProcessing(_processData);
            // One Word application per processor, reused for every item in the batch.
            _taskObjects = new TaskObjects
            {
                OutlookApplication = _processData.OutlookApplication,
                WordApplication = ProcessMonitor.GetNewWordApplication(),
                Session = _processData.Session
            };
        }

        public void ProcessItemById(ReceivedItem receivedItem)
        {
            try
            {
                RDOMail email = null;
                try
                {
                    // The store id is passed only when it is given. Any exception from the lookup
                    // is swallowed, which leaves email null, so the check below skips the item.
                    email = string.IsNullOrEmpty(receivedItem.StoreId) ? _processData.Session.GetMessageFromID(receivedItem.EntryId) : _processData.Session.GetMessageFromID(receivedItem.EntryId, receivedItem.StoreId);
                }
                catch { }

                // Items that cannot be opened are skipped silently, as in ProcessorO.
                if (email == null) { return; }

                // TaskObjects outlives the item, so the previous message's objects must be cleared
                // before this one is filled in.
                _taskObjects.ResetItemSpecificObjects();
                _taskObjects.EmailFolderPath = receivedItem.FolderPath;
                // A single timestamp is shared by ProcessData and TaskObjects, so every
                // ProcessedItem written for this message carries the same ProcessedDate.
                _processData.ProcessedDate = _taskObjects.ProcessedDate = DateTime.Now;
                _processData.LockedProfileIds.Clear();
                // ProcessData and TaskObjects hold the same returned EmailInfo, so records that
                // the tasks add land on the instance that is stored below.
                _processData.EmailInfo = _taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(email, null, receivedItem.FolderPath, -1, true));

                OutlookHelper.Collect();

                // No task runs for such a message. The one ProcessedItem flagged DecryptionFailed
                // is stored here and stored again and flushed after the branch.
                if (_processData.EmailInfo.DecryptionFailed)
                {
                    var processedItem = new ProcessedItem
                    {
                        ProcessType = _processData.ProcessType,
                        ProcessedDate = _processData.ProcessedDate,
                        EmailInfoId = _processData.EmailInfo.Id,
                        DecryptionFailed = true
                    };
                    _processData.EmailInfo.ProcessedItems.Add(processedItem);
                    EmailInfos.Instance.AddOrUpdate(_processData.EmailInfo);
                    _processData.SendNotificationDecryptionFailed(processedItem);
                }
                else
                {
                    // This is the Redemption path, so every task below receives null for the
                    // Outlook sets and these sets as the Redemption ones.
                    var emailAttachmentSets = new EmailAttachmentSetsRDO(email, receivedItem.FolderPath, _processData.ProcessedDate);

                    OutlookHelper.Collect();

                    // Runs before the tasks, which read the task data it adds for missing attachments.
                    _processData.AddTaskDataIfAttachmentIsMissing(_taskObjects, null, emailAttachmentSets);

                    // A task runs only when at least one profile has it active; inside, the task
                    // picks the matching profiles itself.
                    if (_processData.Profiles.Any(p => p.TaskSaveAttachments.Active))
                    {
                        _taskSaveAttachments.ProcessItem(_taskObjects, receivedItem.DetectedDate, null, emailAttachmentSets);
                    }
                    // As in ProcessorO, the Basic edition only saves attachments.
                    if (_processData.Edition != Editions.Basic)
                    {
                        if (_processData.Profiles.Any(p => p.TaskSaveEmails.Active))
                        {
                            _taskSaveEmailContent.ProcessItem(_taskObjects, receivedItem.DetectedDate, null, emailAttachmentSets);
                        }
                        if (_processData.Profiles.Any(p => p.TaskPrint.Active))
                        {
                            _taskPrint.ProcessItem(_taskObjects, receivedItem.DetectedDate, null, emailAttachmentSets);
                        }
                        if (_processData.Profiles.Any(p => p.TaskConfirm.Active))
                        {
                            _taskConfirm.ProcessItem(_taskObjects, receivedItem.DetectedDate, null, emailAttachmentSets);
                        }
                    }
                    // Pseudo processing runs on every item, whatever the edition and the profiles.
                    _taskPseudoProcessing.ProcessItem(_taskObjects, receivedItem.DetectedDate, null, emailAttachmentSets);

                    emailAttachmentSets.Items.Clear();

                    OutlookHelper.Collect();

                    // When no profile processed the message, only a plain item is added. No email
                    // manager, auto reply or pause follows.
                    if (!_processData.GetEmailHasBeenProcessedByAnyProfile())
                    {
                        // A plain processed item marks the message as seen.
                        _processData.EmailInfo.ProcessedItems.Add(new ProcessedItem
                        {
                            ProcessType = _processData.ProcessType,
                            ProcessedDate = _processData.ProcessedDate,
                            EmailInfoId = _processData.EmailInfo.Id
                        });
                    }
                    else
                    {
                        // Email managers act only on a message whose processing had no errors,
                        // while the auto replies below also run after errors.
                        if (!_processData.GetEmailProcessingHasErrors())
                        {
                            // The copy is taken first, because the email managers may give the
                            // message a new EmailId; the old record is then kept under a new Id.
                            var emailInfo_Legacy = _processData.EmailInfo.GetLegacyCopy();

                            EmailManager.ProcessAfterSuccess(email,
                                                             _processData.OutlookApplication,
                                                             _processData.Session,
                                                             _processData.EmailManagers,
                                                             _processData.EmailInfo,
                                                             _processData.ProcessedDate,
                                                             out var legacyEmailInfos);

                            // The email managers hand back the legacy infos they produced, and
                            // each of them is stored.
                            legacyEmailInfos.ForEach(e => EmailInfos.Instance.AddOrUpdate(e));

                            // For example, if a manager gives the message a new EmailId, the copy
                            // taken before is kept as its own record under a fresh Id. If the
                            // EmailId is unchanged, the copy is dropped.
                            if (_processData.EmailInfo.EmailId != emailInfo_Legacy.EmailId)
                            {
                                emailInfo_Legacy.Id = EmailInfos.Instance.GetNewId();
                                EmailInfos.Instance.AddOrUpdate(emailInfo_Legacy);
                            }
                        }

                        // This static UTC stamp is set whenever a profile processed the message,
                        // unlike the instance tick stamp below, which is skipped in test mode.
                        IPCData.LastProcessedRegularlyUTC = DateTime.UtcNow;

                        // Auto replies see the email info as left by the email managers.
                        _taskObjects.EmailInfo = _processData.EmailInfo;

                        AutoReplyManager.SendReplies(_processData.EmailInfo.EmailId, _processData.GetCurrentProcessedItemsAsList(), _processData.Profiles, _taskObjects);

                        // The delay applies only to messages that a profile processed and only
                        // when the pause option is above zero.
                        if (Options.Instance.Processing.PauseUntilProcessingNextMessage > 0)
                        {
                            _processData.DelayRegularProcessing();
                        }
                    }

                    EmailInfos.Instance.AddOrUpdate(_processData.EmailInfo);

                    _processData.SendNotifications(_processData);
                }

                // Both branches meet here; the decryption-failure record is stored and everything
                // is flushed.
                EmailInfos.Instance.AddOrUpdate(_processData.EmailInfo);
                EmailInfos.Instance.Flush();

                if (!_processData.TestMode)
                {
                    _processData.IPCData.LastProcessedRegularly = DateTime.Now.Ticks;
                }
            }
            catch (Exception e)
            {
                // The error is logged and the method returns normally; changes made before the
                // exception are not flushed here.
                ErrorLog.Instance.Add(new ErrorLogItem(e));
            }
        }
    }
}
