/*
 * Processes one received item through the Outlook object model. It resolves the mail item and
 * obtains its EmailInfo. Unless decryption failed, it builds the attachment sets once and runs the
 * save-attachments, save-content, print, confirm and pseudo-processing tasks in that fixed order.
 * All tasks share a single TaskObjects and the ProcessData, whose per-item fields are reset or
 * overwritten at the start of each call, so calls must not overlap. A run without task errors then
 * gets EmailManager post-processing; any run handled by a profile gets auto replies and an
 * optional pause. The EmailInfo is stored and flushed either way.
 */
using CysaVik;
using CysaVik.Classes;
using System;
using System.Linq;
using Decryption.Version3;

namespace IXDEVOProcessor.Classes
{
    internal partial class ProcessorO
    {
        private TaskSaveAttachments _taskSaveAttachments;
        private TaskSaveEmailContent _taskSaveEmailContent;
        private TaskPrint _taskPrint;
        private TaskConfirm _taskConfirm;
        private TaskPseudoProcessing _taskPseudoProcessing;
        /// <summary>
        /// Built once per ProcessorO and reused for every item; only its item-specific parts are
        /// reset per call.
        /// </summary>
        private TaskObjects _taskObjects;
        private ProcessData _processData;

        public ProcessorO(ProcessData processData)
        {
            _processData = processData;
            _taskSaveAttachments = new TaskSaveAttachments(_processData);
            _taskSaveEmailContent = new TaskSaveEmailContent(_processData);
            _taskPrint = new TaskPrint(_processData);
            _taskConfirm = new TaskConfirm(_processData);
            _taskPseudoProcessing = new TaskPseudoProcessing(_processData);
            // A Word application is obtained once per processor, not once per item.
            _taskObjects = new TaskObjects
            {
                OutlookApplication = _processData.OutlookApplication,
                WordApplication = ProcessMonitor.GetNewWordApplication(),
                Session = _processData.Session
            };
        }

        /// <summary>
        /// Every exception is caught and logged at the end, so Processor's loop goes on and still
        /// counts this item.
        /// </summary>
        public void ProcessItemById(ReceivedItem receivedItem)
        {
            try
            {
                Microsoft.Office.Interop.Outlook.MailItem mailItem = null;
                try
                {
                    // Seit April 2021 muss in Outlook die Addin-Berechtigung
                    // "Objektmodell genauer unter die Lupe nehmen" auf "Ja" geändert werden.
                    // In Outlook 2010 gibt es diese Berechtigung noch nicht, daher die try.
                    mailItem = string.IsNullOrEmpty(receivedItem.StoreId) ? _processData.OutlookApplication.Session.GetItemFromID(receivedItem.EntryId) : _processData.OutlookApplication.Session.GetItemFromID(receivedItem.EntryId, receivedItem.StoreId);
                }
                catch { }

                // A failed or blocked lookup leaves mailItem null, and the item is skipped without
                // an EmailInfo record, notification or timestamp.
                if (mailItem == null) { return; }

                _taskObjects.ResetItemSpecificObjects();

                _taskObjects.EmailFolderPath = receivedItem.FolderPath;

                // One timestamp is given to both the shared data and the task objects, so every
                // task and ProcessedItem for this item carries the same processed date.
                _processData.ProcessedDate = _taskObjects.ProcessedDate = DateTime.Now;

                // Profile locks apply per item; clearing them stops ids from the previous item
                // carrying over.
                _processData.LockedProfileIds.Clear();

                // ProcessData and TaskObjects point to the same EmailInfo instance, so changes
                // made by tasks land in the record stored below.
                _processData.EmailInfo = _taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(mailItem, null, receivedItem.FolderPath, -1, true));

                OutlookHelper.Collect();
                
                // When decryption failed, no task runs. A ProcessedItem flagged DecryptionFailed
                // is added and stored, and a decryption-failure notification is sent.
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

                    // The sets are built once and passed to every task, so all tasks see the same
                    // attachments.
                    var emailAttachmentSets = new EmailAttachmentSetsO(mailItem, receivedItem.FolderPath, _processData.OutlookApplication, _processData.ProcessedDate);

                    OutlookHelper.Collect();

                    _processData.AddTaskDataIfAttachmentIsMissing(_taskObjects, emailAttachmentSets, null);

                    // Each task runs only if at least one profile has it active. Attachments are
                    // saved in every edition, while saving content, printing and confirming are
                    // skipped in the Basic edition.
                    if (_processData.Profiles.Any(p => p.TaskSaveAttachments.Active))
                    {
                        _taskSaveAttachments.ProcessItem(_taskObjects, receivedItem.DetectedDate, emailAttachmentSets, null);
                    }

                    if (_processData.Edition != Editions.Basic)
                    {
                        if (_processData.Profiles.Any(p => p.TaskSaveEmails.Active))
                        {
                            _taskSaveEmailContent.ProcessItem(_taskObjects, receivedItem.DetectedDate, emailAttachmentSets, null);
                        }
                    }

                    if (_processData.Edition != Editions.Basic)
                    {
                        if (_processData.Profiles.Any(p => p.TaskPrint.Active))
                        {
                            _taskPrint.ProcessItem(_taskObjects, receivedItem.DetectedDate, emailAttachmentSets, null);
                        }
                    }

                    if (_processData.Edition != Editions.Basic)
                    {
                        if (_processData.Profiles.Any(p => p.TaskConfirm.Active))
                        {
                            _taskConfirm.ProcessItem(_taskObjects, receivedItem.DetectedDate, emailAttachmentSets, null);
                        }
                    }

                    // Pseudo-processing has no profile or edition check, and the constructor
                    // always sets this field, so it runs for every item that reaches this point.
                    _taskPseudoProcessing?.ProcessItem(_taskObjects, receivedItem.DetectedDate, emailAttachmentSets, null);

                    // The sets are emptied before the COM collect, so the collect runs after they
                    // no longer reference their items.
                    emailAttachmentSets.Items.Clear();

                    OutlookHelper.Collect();

                    // When no profile handled the item, a plain ProcessedItem is still added so
                    // the EmailInfo gets an entry for this run.
                    if (!_processData.GetEmailHasBeenProcessedByAnyProfile())
                    {
                        // no profiles selected
                        var processedItem = new ProcessedItem
                        {
                            ProcessType = _processData.ProcessType,
                            ProcessedDate = _processData.ProcessedDate,
                            EmailInfoId = _processData.EmailInfo.Id
                        };

                        _processData.EmailInfo.ProcessedItems.Add(processedItem);
                    }
                    else
                    {
                        // [emailInfo] is handed over as a reference
                        // as long as [SetNewEmailId] has not been executed:
                        // - [emailInfo_Legacy] refers to the EmailInfo before processing
                        //   but after some settings have been changes
                        //   by EmailManager.ProcessAfterSuccess
                        // - After [SetNewEmailId] [emailInfo_Legacy] refers to a copy
                        //   of EmailInfo beofor oprocessing
                        // - In [emailInfo] the new values are set directly

                        if (!_processData.GetEmailProcessingHasErrors())
                        {
                            // The copy is taken only when no task reported errors. With errors,
                            // post-processing is skipped, but the timestamp, auto replies and
                            // pause below still run.
                            var emailInfo_Legacy = _processData.EmailInfo.GetLegacyCopy();

                            EmailManager.ProcessAfterSuccess(mailItem,
                                                             _processData.OutlookApplication,
                                                             _processData.Session,
                                                             _processData.EmailManagers,
                                                             _processData.EmailInfo,
                                                             _processData.ProcessedDate,
                                                             out var legacyEmailInfos);

                            // Legacy infos returned by post-processing are each stored as their
                            // own records.
                            legacyEmailInfos.ForEach(e => EmailInfos.Instance.AddOrUpdate(e));

                            // If the EmailId changed, the copy keeps the old EmailId and is added
                            // under a fresh Id as a separate record. For example, EmailId X
                            // becomes Y; the copy holds X under the new Id.
                            if (_processData.EmailInfo.EmailId != emailInfo_Legacy.EmailId)
                            {
                                // [SetNewEmailId] was run
                                emailInfo_Legacy.Id = EmailInfos.Instance.GetNewId();
                                EmailInfos.Instance.AddOrUpdate(emailInfo_Legacy);
                            }
                        }

                        // Static UTC timestamp, set whenever a profile handled the item, with or
                        // without errors.
                        IPCData.LastProcessedRegularlyUTC = DateTime.UtcNow;

                        _taskObjects.EmailInfo = _processData.EmailInfo;

                        // Uses the EmailId as it is after post-processing, so a changed id is the
                        // one the replies refer to.
                        AutoReplyManager.SendReplies(_processData.EmailInfo.EmailId, _processData.GetCurrentProcessedItemsAsList(), _processData.Profiles, _taskObjects);

                        if (Options.Instance.Processing.PauseUntilProcessingNextMessage > 0)
                        {
                            _processData.DelayRegularProcessing();
                        }
                    }

                    // Stored on the normal path before notifications go out. The call after the
                    // branch stores it again for both paths.
                    EmailInfos.Instance.AddOrUpdate(_processData.EmailInfo);

                    _processData.SendNotifications(_processData);
                }

                // Reached by both the decryption-failed and the normal path, so the record is
                // stored and flushed even when no task ran.
                EmailInfos.Instance.AddOrUpdate(_processData.EmailInfo);
                EmailInfos.Instance.Flush();

                // The tick timestamp in the shared IPC data is only written outside test mode.
                if (!_processData.TestMode)
                {
                    _processData.IPCData.LastProcessedRegularly = DateTime.Now.Ticks;
                }
            }
            catch(Exception e)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(e));
            }
        }
    }
}
