/*
 * Runs a catch-up pass over the Outlook folders chosen by the configured profiles, applying each
 * active task to every mail item that passes a message-class filter and an optional received-time
 * window. ProcessItems first counts the matching items with the same filters so progress can be
 * reported, then walks each folder and hands items one at a time to ProcessEmail. ProcessEmail
 * routes encrypted messages through Redemption RDO objects and others through Outlook objects,
 * runs the task chain, then updates the shared ProcessData counters, the EmailInfos store and the
 * IPC progress fields. The task objects and the ProcessData instance are shared across all items,
 * so per-item state is reset at the start of each item.
 */
using CysaVik;
using CysaVik.Classes;
using Microsoft.Win32;
using Redemption;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace IXDEVOProcessor.Classes
{
    partial class PostProcessorO
    {
        /// <summary>
        /// Each task is built once in the constructor around the same ProcessData, and is reused
        /// for every processed item.
        /// </summary>
        private TaskSaveAttachments _taskSaveAttachments;
        private TaskSaveEmailContent _taskSaveEmailContent;
        private TaskPrint _taskPrint;
        private TaskConfirm _taskConfirm;
        private TaskPseudoProcessing _taskPseudoProcessing;
        private TaskObjects _taskObjects;

        /// <summary>
        /// Shared state for the whole run: options, profiles, sessions, counters, and the EmailInfo
        /// of the item currently being processed.
        /// </summary>
        private ProcessData _processData;

        /// <summary>
        /// Wires every task to the same ProcessData, so the EmailInfo and ProcessedDate that
        /// ProcessEmail sets on it are what the tasks later read.
        /// </summary>
        public PostProcessorO(ProcessData processData)
        {
            _processData = processData;

            _taskSaveAttachments = new TaskSaveAttachments(_processData);
            _taskSaveEmailContent = new TaskSaveEmailContent(_processData);
            _taskPrint = new TaskPrint(_processData);
            _taskConfirm = new TaskConfirm(_processData);

            _taskPseudoProcessing = new TaskPseudoProcessing(_processData);

            // TaskObjects carries the Outlook and Redemption sessions plus per-item values;
            // ProcessEmail resets its item-specific part before each message.
            _taskObjects = new TaskObjects
            {
                OutlookApplication = _processData.OutlookApplication,
                WordApplication = ProcessMonitor.GetNewWordApplication(), //must be a new Word instance to solve conflicting print jobs
                Session = _processData.Session
            };
        }

        /// <summary>
        /// Entry point for a run; all exceptions are logged and swallowed, so a failure ends the
        /// run quietly instead of propagating.
        /// </summary>
        public void ProcessItems()
        {
            try
            {
                int count = EmailInfos.Instance.Items.Count;

                // The total comes from a separate counting pass that uses the same filters as
                // ProcessFolder, so progress can be shown before any item is processed.
                _processData.CatchUpInfo.TotalCount = GetTotalEmailCount();

                // In test mode nothing is written to the IPC data; the same guard recurs wherever
                // IPC counters are touched.
                if (!_processData.TestMode)
                {
                    _processData.IPCData.PostProcessTotalCount = _processData.CatchUpInfo.TotalCount;
                }

                OutlookHelper.Collect();

                // With a total of zero no folder is opened and EmailInfos is not flushed.
                if (_processData.CatchUpInfo.TotalCount > 0)
                {
                    foreach (string folderPath in SubFolderHelper.GetFolderPathsO(_processData.GetOutlookNameSpace(), _processData.Profiles))
                    {
                        ProcessFolder(folderPath);
                        OutlookHelper.Collect();
                    }

                    // Persists the EmailInfo records gathered through AddOrUpdate during the run.
                    EmailInfos.Instance.Flush();
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        /// <summary>
        /// Opens one folder, narrows its items, and processes them oldest first; a failure on one
        /// item is logged and the loop moves on to the next.
        /// </summary>
        private void ProcessFolder(string folderPath)
        {
            try
            {
                Outlook.Folder olFolder = OutlookHelper.GetFolderFromPath(_processData.GetOutlookNameSpace(), folderPath);

                if (olFolder != null)
                {
                    Outlook.Items olEmails = olFolder.Items;

                    if (olEmails != null)
                    {
                        // Keeps only items whose property is exactly 'IPM' or begins with
                        // 'IPM.Note' or 'IPM.Mail'; GetFolderEmailCount uses the same string, so
                        // the two must change together or the progress total will drift.
                        string filter = @"@SQL=""http://schemas.microsoft.com/mapi/proptag/0x001a001e"" = 'IPM' " +
                            @"or ""http://schemas.microsoft.com/mapi/proptag/0x001a001e"" Like 'IPM.Note%' " +
                            @"or ""http://schemas.microsoft.com/mapi/proptag/0x001a001e"" Like 'IPM.Mail%'";

                        olEmails = olEmails.Restrict(filter);

                        if (_processData.CatchUpInfo.LimitPeriod)
                        {
                            DateTime dateFrom = _processData.CatchUpInfo.DateFrom;
                            DateTime dateTo = _processData.CatchUpInfo.DateTo;

                            // The 'g' format has no seconds, so 23:59:59 would be sent as 23:59
                            // and the inclusive upper bound would drop anything received in the
                            // last minute of the day; moving DateTo to 00:00 of the next day
                            // covers that minute.
                            if (dateTo.Hour == 23 && dateTo.Minute == 59 && dateTo.Second == 59)
                            {
                                dateTo = dateTo.AddDays(1).Date;
                            }

                            // The date filter is applied on top of the message-class filter. Both
                            // dates are formatted with the current culture's short date and time
                            // pattern.
                            olEmails = olEmails.Restrict(string.Format(@"[ReceivedTime] >= '{0}' And [ReceivedTime] <= '{1}'", dateFrom.ToString("g"), dateTo.ToString("g")));
                        }

                        // Sorting descending puts the newest item at index 1, so the reverse loop
                        // below starts with the oldest item.
                        olEmails.Sort("[ReceivedTime]", true);

                        // Outlook collections are 1-based; counting down from Count to 1 also
                        // means that an item removed from the folder during processing does not
                        // shift the lower indices still to be visited.
                        for (int i = olEmails.Count; i >= 1; i--)
                        {
                            // Because && binds tighter than ||, a shutdown always stops the loop,
                            // while the IPC cancel flag counts only outside test mode.
                            if (!_processData.TestMode && _processData.IPCData.CancelPostProcessing || _processData.IsShuttingDown)
                            {
                                return;
                            }

                            try
                            {
                                ProcessEmail(olEmails, i, folderPath);

                                // Collects every tenth item, e.g. at i = 30, 20 and 10, to release
                                // accumulated COM references without paying for a collection on
                                // every item.
                                if (i % 10 == 0)
                                {
                                    OutlookHelper.Collect();
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        /// <summary>
        /// Handles one item from start to finish. It resets per-item state, detects encryption,
        /// runs the task chain, updates counters and stores the EmailInfo. Any exception is logged,
        /// and the rest of that item's bookkeeping is skipped.
        /// </summary>
        public void ProcessEmail(Outlook.Items emails, int index, string folderPath)
        {
            try
            {
                // One timestamp is shared by ProcessData, TaskObjects and the attachment sets, so
                // every record made for this item carries the same processed date.
                _processData.ProcessedDate = _taskObjects.ProcessedDate = DateTime.Now;

                // Items that are not MailItem, even though they passed the filter, are skipped
                // without updating progress.
                Outlook.MailItem email = emails[index] as Outlook.MailItem;

                if (email is null)
                {
                    return;
                }

                DateTime detectedDate = DateTime.MinValue;

                _taskObjects.ResetItemSpecificObjects();
                _taskObjects.EmailFolderPath = folderPath;
                _processData.EmailWasIgnored = false;

                RDOMail? emailRDO = null;

                // Local function with a side effect: when a Redemption MAPI session exists, it
                // assigns the captured emailRDO for every message, encrypted or not. A load
                // failure is logged and leaves emailRDO null, which counts as not encrypted.
                bool GetEmailIsEncrypted(string entryId, Outlook.MailItem email)
                {
                    if (_processData.Session?.MAPIOBJECT == null)
                    {
                        // Without a MAPI session, encryption is judged from a single integer
                        // property read through PropertyAccessor; any nonzero value counts as
                        // encrypted.
                        return Convert.ToInt32(email.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003")) != 0;
                    }

                    try
                    {
                        emailRDO = _processData.Session.GetMessageFromID(entryId);
                    }
                    catch (System.Exception ex)
                    {
                        ErrorLog.Instance.Add(new ErrorLogItem(ex));
                    }

                    return emailRDO is RDOEncryptedMessage;
                }

                if (GetEmailIsEncrypted(email.EntryID, email))
                {
                    // An item judged encrypted through the property fallback has no RDO session to
                    // work with, so it returns here with no counters or EmailInfo updated.
                    if (_processData.Session?.MAPIOBJECT == null)
                    {
                        return;
                    }

                    _processData.EmailInfo = _taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(email, null, folderPath, -1));

                    OutlookHelper.Collect();

                    // When the stored EmailInfo is already marked as a failed decryption, the
                    // tasks are skipped, but the item still reaches the DecryptionFailed
                    // bookkeeping below.
                    if (!_processData.EmailInfo.DecryptionFailed)
                    {
                        var emailAttachmentSetsRDO = new EmailAttachmentSetsRDO(emailRDO, folderPath, _processData.ProcessedDate);

                        OutlookHelper.Collect();

                        // Missing-attachment data is gathered before the tasks run, so it is ready
                        // for AutoReplyManager after processing.
                        if (_processData.CatchUpInfo.SendAutoReplies)
                        {
                            _processData.AddTaskDataIfAttachmentIsMissing(_taskObjects, emailAttachmentSetsO: null, emailAttachmentSetsRDO);
                        }

                        if (_processData.Profiles.Any(p => p.TaskSaveAttachments.Active))
                        {
                            _taskSaveAttachments.ProcessItem(_taskObjects, detectedDate, emailAttachmentSetsO: null, emailAttachmentSetsRDO);
                        }
                        // Saving content, printing and confirming run only outside the Regular
                        // edition, and only if at least one profile has that task active;
                        // pseudo-processing always runs.
                        if (_processData.Edition != Decryption.Version3.Editions.Regular && _processData.Profiles.Any(p => p.TaskSaveEmails.Active))
                        {
                            _taskSaveEmailContent.ProcessItem(_taskObjects, detectedDate, emailAttachmentSetsO: null, emailAttachmentSetsRDO);
                        }
                        if (_processData.Edition != Decryption.Version3.Editions.Regular && _processData.Profiles.Any(p => p.TaskPrint.Active))
                        {
                            _taskPrint.ProcessItem(_taskObjects, detectedDate, emailAttachmentSetsO: null, emailAttachmentSetsRDO);
                        }
                        if (_processData.Edition != Decryption.Version3.Editions.Regular && _processData.Profiles.Any(p => p.TaskConfirm.Active))
                        {
                            _taskConfirm.ProcessItem(_taskObjects, detectedDate, emailAttachmentSetsO: null, emailAttachmentSetsRDO);
                        }

                        _taskPseudoProcessing.ProcessItem(_taskObjects, detectedDate, emailAttachmentSetsO: null, emailAttachmentSetsRDO);

                        // Clearing the sets after the tasks finish lets the following Collect
                        // release the attachment objects.
                        emailAttachmentSetsRDO.Items.Clear();

                        OutlookHelper.Collect();
                    }
                }
                else
                {
                    // Mirrors the encrypted branch step for step, using Outlook objects in place
                    // of RDO objects.
                    _processData.EmailInfo = _taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(email, null, folderPath, -1));

                    OutlookHelper.Collect();

                    var emailAttachmentSetsO = new EmailAttachmentSetsO(email, folderPath, _processData.OutlookApplication, _processData.ProcessedDate);

                    OutlookHelper.Collect();

                    if (_processData.CatchUpInfo.SendAutoReplies)
                    {
                        _processData.AddTaskDataIfAttachmentIsMissing(_taskObjects, emailAttachmentSetsO, emailAttachmentSetsRDO: null);
                    }

                    if (_processData.Profiles.Any(p => p.TaskSaveAttachments.Active))
                    {
                        _taskSaveAttachments.ProcessItem(_taskObjects, detectedDate, emailAttachmentSetsO, emailAttachmentSetsRDO: null);
                    }
                    if (_processData.Edition != Decryption.Version3.Editions.Regular && _processData.Profiles.Any(p => p.TaskSaveEmails.Active))
                    {
                        _taskSaveEmailContent.ProcessItem(_taskObjects, detectedDate, emailAttachmentSetsO, emailAttachmentSetsRDO: null);
                    }
                    if (_processData.Edition != Decryption.Version3.Editions.Regular && _processData.Profiles.Any(p => p.TaskPrint.Active))
                    {
                        _taskPrint.ProcessItem(_taskObjects, detectedDate, emailAttachmentSetsO, emailAttachmentSetsRDO: null);
                    }
                    if (_processData.Edition != Decryption.Version3.Editions.Regular && _processData.Profiles.Any(p => p.TaskConfirm.Active))
                    {
                        _taskConfirm.ProcessItem(_taskObjects, detectedDate, emailAttachmentSetsO, emailAttachmentSetsRDO: null);
                    }

                    _taskPseudoProcessing.ProcessItem(_taskObjects, detectedDate, emailAttachmentSetsO, emailAttachmentSetsRDO: null);

                    emailAttachmentSetsO.Items.Clear();

                    OutlookHelper.Collect();
                }

                if (!_processData.TestMode)
                {
                    // The post-increment reports the value before it grows, capped at the total:
                    // with ProgressValue 4 and TotalCount 10, the value 4 is reported and
                    // ProgressValue becomes 5.
                    _processData.IPCData.PostProcessCurrentCount = Math.Min(_processData.CatchUpInfo.ProgressValue++, _processData.CatchUpInfo.TotalCount);
                }

                // A failed decryption is recorded as a flagged ProcessedItem, with no success,
                // error or no-match count.
                if (_processData.EmailInfo.DecryptionFailed)
                {
                    var item = new ProcessedItem() { ProcessType = _processData.ProcessType, ProcessedDate = _processData.ProcessedDate, EmailInfoId = _processData.EmailInfo.Id, DecryptionFailed = true };

                    _processData.EmailInfo.ProcessedItems.Add(item);

                    if (_processData.CatchUpInfo.SendNotifications)
                    {
                        _processData.SendNotificationDecryptionFailed(item);
                    }
                }
                else
                {
                    // Matched items are split into success and error paths; items that no profile
                    // processed are recorded as no-match in the else branch.
                    if (_processData.GetEmailHasBeenProcessedByAnyProfile()) //for each profile
                    {
                        if (!_processData.GetEmailProcessingHasErrors())
                        {
                            // The legacy copy is taken before ProcessAfterSuccess, which may give
                            // the message a new EmailId, for example after a move.
                            var emailInfoLegacy = _processData.EmailInfo.GetLegacyCopy();

                            List<EmailInfo> emailInfos = null;

                            // emailRDO is set whenever a MAPI session exists, not only for
                            // encrypted mail, so on that path the RDO overload handles
                            // non-encrypted items too.
                            if (emailRDO is not null)
                            {
                                EmailManager.ProcessAfterSuccess(emailRDO, _processData.OutlookApplication, _processData.Session, _processData.EmailManagers, _processData.EmailInfo, _processData.ProcessedDate, out emailInfos);
                            }
                            else
                            {
                                EmailManager.ProcessAfterSuccess(email, _processData.OutlookApplication, _processData.Session, _processData.EmailManagers, _processData.EmailInfo, _processData.ProcessedDate, out emailInfos);
                            }

                            // ProcessAfterSuccess is expected to assign emailInfos through the out
                            // argument; if it leaves it null, this line throws and the outer catch
                            // skips the rest of the bookkeeping for this message.
                            emailInfos.ForEach(e => EmailInfos.Instance.AddOrUpdate(e));

                            // If the message's id changed and the folder has no entry yet for the
                            // old id, the pre-change record is kept under a new Id, so both ids
                            // stay known.
                            if (_processData.EmailInfo.EmailId != emailInfoLegacy.EmailId && !EmailInfos.Instance.GetContainsEntryId(folderPath, emailInfoLegacy.EmailId))
                            {
                                emailInfoLegacy.Id = EmailInfos.Instance.GetNewId();
                                EmailInfos.Instance.AddOrUpdate(emailInfoLegacy);
                            }

                            if (!_processData.TestMode)
                            {
                                // Both counters are added as per-item totals taken from
                                // ProcessData, not incremented by one.
                                _processData.IPCData.PostProcessSuccessCount += _processData.GetSuccessfulProcessingsCount();
                                _processData.IPCData.PostProcessNotOverwrittenCount += _processData.GetNotOverwrittenCount();
                            }
                        }
                        else
                        {
                            if (!_processData.TestMode)
                            {
                                _processData.IPCData.PostProcessErrorCount++;
                            }
                        }

                        // Ignored items send no auto-replies; EmailInfo is copied back to
                        // TaskObjects first, since ProcessAfterSuccess may have changed it.
                        if (_processData.CatchUpInfo.SendAutoReplies && !_processData.EmailWasIgnored)
                        {
                            _taskObjects.EmailInfo = _processData.EmailInfo;
                            AutoReplyManager.SendReplies(_processData.EmailInfo.EmailId, _processData.GetCurrentProcessedItemsAsList(), _processData.Profiles, _taskObjects);
                        }

                        // Managers collected for this item are cleared so that the next item
                        // starts with an empty list.
                        _processData.EmailManagers.Clear();

                        if (Options.Instance.Processing.PauseUntilProcessingNextMessage > 0)
                        {
                            _processData.DelaySubsequentProcessing();
                        }
                    }
                    else
                    {
                        // Unmatched items still get a ProcessedItem, so the run is recorded
                        // against the email.
                        var item = new ProcessedItem() { ProcessType = _processData.ProcessType, ProcessedDate = _processData.ProcessedDate, EmailInfoId = _processData.EmailInfo.Id };

                        _processData.EmailInfo.ProcessedItems.Add(item);

                        if (!_processData.TestMode)
                        {
                            _processData.IPCData.PostProcessNoMatchCount++;
                        }
                    }

                    if (_processData.CatchUpInfo.SendNotifications && !_processData.EmailWasIgnored)
                    {
                        _processData.SendNotifications(_processData);
                    }
                }

                // The EmailInfo is stored unless the item was ignored and neither processed by a
                // profile nor marked as a failed decryption.
                if (_processData.GetEmailHasBeenProcessedByAnyProfile() || !_processData.EmailWasIgnored || _processData.EmailInfo.DecryptionFailed)
                {
                    EmailInfos.Instance.AddOrUpdate(_processData.EmailInfo);
                }

                if (!_processData.TestMode)
                {
                    // Stored as ticks so another process can read when the last item finished.
                    _processData.IPCData.LastProcessedSubsequently = DateTime.Now.Ticks;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        /// <summary>
        /// Sums matching items across the same folder list that ProcessItems walks afterwards; a
        /// folder that fails to open adds nothing.
        /// </summary>
        protected int GetTotalEmailCount()
        {
            int totalCount = 0;

            foreach (string folderPath in SubFolderHelper.GetFolderPathsO(_processData.GetOutlookNameSpace(), _processData.Profiles))
            {
                totalCount += GetFolderEmailCount(folderPath);
                OutlookHelper.Collect();
            }

            return totalCount;
        }

        /// <summary>
        /// Applies the same filters as ProcessFolder and returns the count; on any exception it
        /// logs the error and returns 0, since totalCount is only set after both filters succeed.
        /// </summary>
        private int GetFolderEmailCount(string folderPath)
        {
            int totalCount = 0;

            try
            {
                Outlook.Folder olFolder = OutlookHelper.GetFolderFromPath(_processData.GetOutlookNameSpace(), folderPath);

                if (olFolder != null)
                {
                    Outlook._Items olEmails = olFolder.Items;

                    if (olEmails != null)
                    {
                        string filter = @"@SQL=""http://schemas.microsoft.com/mapi/proptag/0x001a001e"" = 'IPM' " +
                            @"or ""http://schemas.microsoft.com/mapi/proptag/0x001a001e"" Like 'IPM.Note%' " +
                            @"or ""http://schemas.microsoft.com/mapi/proptag/0x001a001e"" Like 'IPM.Mail%'";

                        olEmails = olEmails.Restrict(filter);

                        if (_processData.CatchUpInfo.LimitPeriod)
                        {
                            DateTime dateFrom = _processData.CatchUpInfo.DateFrom;
                            DateTime dateTo = _processData.CatchUpInfo.DateTo;

                            // Same end-of-day adjustment as in ProcessFolder, so the count and the
                            // processed set use the same window.
                            if (dateTo.Hour == 23 && dateTo.Minute == 59 && dateTo.Second == 59)
                            {
                                dateTo = dateTo.AddDays(1).Date;
                            }

                            olEmails = olEmails.Restrict(string.Format(@"[ReceivedTime] >= '{0}' And [ReceivedTime] <= '{1}'", dateFrom.ToString("g"), dateTo.ToString("g")));
                        }

                        totalCount += olEmails.Count;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            return totalCount;
        }
    }
}
