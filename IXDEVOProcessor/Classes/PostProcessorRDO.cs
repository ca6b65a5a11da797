/*
 * Runs a catch-up pass over the mail folders chosen by the profiles, handing each matching email
 * to the enabled tasks and recording the outcome. ProcessItems first counts the emails with the
 * same filters that ProcessFolder later applies, so the progress total and the processed set
 * agree. It then walks each folder oldest email first, and ProcessEmail runs the tasks, the email
 * managers, auto replies and notifications. The shared ProcessData and TaskObjects carry the
 * per-email state and are reset at the start of each email. Exceptions are logged at the run,
 * folder and email level, so one failure does not stop the remaining emails or folders.
 */
using CysaVik;
using CysaVik.Classes;
using Decryption.Version3;
using Redemption;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXDEVOProcessor.Classes
{
    /// <summary>
    /// Main processing of post processing logic, iterates each email and processes emails with managers, tasks and updates stats and errors.
    /// </summary>
    internal partial class PostProcessorRDO
    {
        /// <summary>
        /// Task handlers built once in the constructor and reused for every email; all of them
        /// share the same ProcessData instance.
        /// </summary>
        private TaskSaveAttachments _taskSaveAttachments;
        private TaskSaveEmailContent _taskSaveEmailContent;
        private TaskPrint _taskPrint;
        private TaskConfirm _taskConfirm;
        private TaskPseudoProcessing _taskPseudoProcessing;
        private TaskObjects _taskObjects;
        private ProcessData _processData;

        /// <summary>
        /// Each processor gets its own Word application from ProcessMonitor, while the Outlook
        /// application and session come from processData.
        /// </summary>
        public PostProcessorRDO(ProcessData processData)
        {
            _processData = processData;
            _taskSaveAttachments = new TaskSaveAttachments(_processData);
            _taskSaveEmailContent = new TaskSaveEmailContent(_processData);
            _taskPrint = new TaskPrint(_processData);
            _taskConfirm = new TaskConfirm(_processData);
            _taskPseudoProcessing = new TaskPseudoProcessing(_processData);

            // TaskObjects is created once and passed to every task; ProcessEmail clears its
            // item-specific state before each email.
            _taskObjects = new TaskObjects()
            {
                OutlookApplication = _processData.OutlookApplication,
                WordApplication = ProcessMonitor.GetNewWordApplication(),
                Session = _processData.Session
            };
        }

        /// <summary>
        /// Counts first and processes afterwards, so the total reported over IPC is known before
        /// any email is handled. Any exception that escapes is logged and ends the run.
        /// </summary>
        public void ProcessItems()
        {
            try
            {
                var totalEmailCount = EmailInfos.Instance.Items.Count;
                // A separate counting pass that uses the same message class and date filters as
                // ProcessFolder.
                _processData.CatchUpInfo.TotalCount = GetTotalEmailCount();

                if (!_processData.TestMode)
                {
                    _processData.IPCData.PostProcessTotalCount = _processData.CatchUpInfo.TotalCount;
                }

                OutlookHelper.Collect();

                // With nothing to process, the folders are not opened and the EmailInfos store is
                // not flushed.
                if (_processData.CatchUpInfo.TotalCount > 0)
                {
                    // The folder list is fetched again here rather than reused from the counting
                    // pass.
                    var folderpaths = SubFolderHelper.GetFolderPathsRDO(_processData.Session, _processData.Profiles);
                    foreach (var folderPath in folderpaths)
                    {
                        // A cancellation inside ProcessFolder returns only from that folder. The
                        // next folder checks the flags again before its first email, so the loop
                        // still finishes quickly and Flush below still runs.
                        ProcessFolder(folderPath);
                        OutlookHelper.Collect();
                    }

                    // Runs once after all folders, because ProcessFolder catches its own
                    // exceptions.
                    EmailInfos.Instance.Flush();
                }
            }
            catch(Exception e)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(e));
            }
        }

        /// <summary>
        /// Applies the message class filter, then the optional date range, and processes the result
        /// from the oldest email to the newest. A missing folder or a null Items collection is
        /// skipped without any error.
        /// </summary>
        private void ProcessFolder(string folderPath)
        {
            try
            {
                var folder = _processData.Session.GetFolderFromPath(folderPath);
                if (folder != null)
                {
                    var folderItems = folder.Items;
                    if (folderItems != null)
                    {
                        // Keeps only items whose message class is exactly 'IPM' or starts with
                        // 'IPM.Note' or 'IPM.Mail'.
                        string messageClassFilter = "\"http://schemas.microsoft.com/mapi/proptag/0x001a001e\" = 'IPM' or \"http://schemas.microsoft.com/mapi/proptag/0x001a001e\" Like 'IPM.Note%' or \"http://schemas.microsoft.com/mapi/proptag/0x001a001e\" Like 'IPM.Mail%'";
                        folderItems = folderItems.Restrict(messageClassFilter);
                        if (_processData.CatchUpInfo.LimitPeriod)
                        {
                            var from = _processData.CatchUpInfo.DateFrom;
                            var to = _processData.CatchUpInfo.DateTo;
                            // The filter format below replaces the seconds with 00, so an end of
                            // 23:59:59 would become 23:59:00 and drop mail from the last minute of
                            // the day. Moving the end to the next midnight keeps it, and because
                            // the bound is inclusive, mail received at exactly that midnight is
                            // also kept.
                            if (to.Hour == 23 && to.Minute == 59 && to.Second == 59)
                            {
                                to = to.AddDays(1).Date;
                            }

                            var resString = string.Format("[ReceivedTime] >= '{0}' And [ReceivedTime] <= '{1}'", from.ToString("yyyy-MM-dd HH:mm:00"), to.ToString("yyyy-MM-dd HH:mm:00"));
                            folderItems = folderItems.Restrict(resString);
                        }

                        // The sort is descending by received time. Counting down from Count to 1
                        // therefore starts with the oldest email. Going backwards also means an
                        // item that leaves the collection does not shift the indices still to be
                        // visited.
                        folderItems.Sort("ReceivedTime", true);
                        for (int emailCtr = folderItems.Count; emailCtr >= 1; emailCtr--)
                        {
                            // Checked before every email, so a cancel request or a shutdown stops
                            // the folder after the current email finishes.
                            if ((!_processData.TestMode && _processData.IPCData.CancelPostProcessing) || _processData.IsShuttingDown)
                            {
                                return;
                            }

                            ProcessEmail(folderItems, emailCtr, folderPath);

                            // Runs at the indices that are multiples of ten as the counter falls,
                            // for example 30, 20 and 10.
                            if (emailCtr % 10 == 0)
                            {
                                OutlookHelper.Collect();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(e));
            }
        }

        /// <summary>
        /// Handles one email by index. It resets the shared state, finds or creates its EmailInfo,
        /// runs the tasks unless decryption failed, then updates counters and stores the EmailInfo.
        /// </summary>
        public void ProcessEmail(RDOItems emails, int index, string folderPath)
        {
            try
            {
                var email = emails[index];
                if (email != null)
                {
                    // These values live on both _taskObjects and _processData, and the tasks read
                    // them from there. They must be set before any task runs, or values from the
                    // previous email would leak into this one.
                    _taskObjects.ResetItemSpecificObjects();
                    _taskObjects.EmailFolderPath = folderPath;
                    _processData.ProcessedDate = _taskObjects.ProcessedDate = DateTime.Now;
                    _processData.EmailWasIgnored = false;

                    // Never changed in this method, so every task receives DateTime.MinValue.
                    var detectedDate = DateTime.MinValue;

                    _processData.EmailInfo = _taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(email, null, folderPath, -1));
                    OutlookHelper.Collect();

                    // A failed decryption skips all tasks. The email is still stored by the final
                    // AddOrUpdate, because DecryptionFailed satisfies its condition.
                    if (_processData.EmailInfo.DecryptionFailed)
                    {
                        var item = new ProcessedItem()
                        {
                            ProcessType = _processData.ProcessType,
                            ProcessedDate = _processData.ProcessedDate,
                            EmailInfoId = _processData.EmailInfo.Id,
                            DecryptionFailed = true
                        };

                        _processData.EmailInfo.ProcessedItems.Add(item);
                        if (_processData.CatchUpInfo.SendNotifications)
                        {
                            _processData.SendNotificationDecryptionFailed(item);
                        }
                    }
                    else
                    {
                        // One attachment set collection is built per email, shared by all tasks,
                        // and cleared once they have finished.
                        var allAttachmentSets = new EmailAttachmentSetsRDO(email, folderPath, _processData.ProcessedDate);
                        OutlookHelper.Collect();

                        if (_processData.CatchUpInfo.SendAutoReplies)
                        {
                            _processData.AddTaskDataIfAttachmentIsMissing(_taskObjects, null, allAttachmentSets);
                        }

                        // A task runs when at least one profile has it active. The Free edition
                        // only reaches saving attachments and the pseudo processing.
                        if (_processData.Profiles.Any(p => p.TaskSaveAttachments.Active))
                        {
                            _taskSaveAttachments.ProcessItem(_taskObjects, detectedDate, null, allAttachmentSets);
                        }
                        if (_processData.Edition != Editions.Free)
                        {
                            if (_processData.Profiles.Any(p => p.TaskSaveEmails.Active))
                            {
                                _taskSaveEmailContent.ProcessItem(_taskObjects, detectedDate, null, allAttachmentSets);
                            }
                        }
                        if (_processData.Edition != Editions.Free)
                        {
                            if (_processData.Profiles.Any(p => p.TaskPrint.Active))
                            {
                                _taskPrint.ProcessItem(_taskObjects, detectedDate, null, allAttachmentSets);
                            }
                        }
                        if (_processData.Edition != Editions.Free)
                        {
                            if (_processData.Profiles.Any(p => p.TaskConfirm.Active))
                            {
                                _taskConfirm.ProcessItem(_taskObjects, detectedDate, null, allAttachmentSets);
                            }
                        }

                        // Runs regardless of edition or profile settings.
                        _taskPseudoProcessing.ProcessItem(_taskObjects, detectedDate, null, allAttachmentSets);

                        allAttachmentSets.Items.Clear();
                        OutlookHelper.Collect();

                        if (!_processData.TestMode)
                        {
                            // The postfix increment reports the value before it is raised, capped
                            // at the total. For example, with ProgressValue 5 and TotalCount 5,
                            // the report is 5 and ProgressValue becomes 6; every later email also
                            // reports 5.
                            _processData.IPCData.PostProcessCurrentCount = Math.Min(_processData.CatchUpInfo.ProgressValue++, _processData.CatchUpInfo.TotalCount);
                        }

                        if (_processData.GetEmailHasBeenProcessedByAnyProfile())
                        {
                            if (!_processData.GetEmailProcessingHasErrors())
                            {
                                // The copy is taken before ProcessAfterSuccess, which can replace
                                // EmailInfo values, so the earlier entry id can still be compared
                                // afterwards.
                                var oldEmailInfo = _processData.EmailInfo.GetLegacyCopy();

                                var emailInfos = new List<EmailInfo>();
                                CysaVik.Classes.EmailManager.ProcessAfterSuccess(email, _processData.OutlookApplication, _processData.Session, _processData.EmailManagers, _processData.EmailInfo, _processData.ProcessedDate, out emailInfos);
                                emailInfos.ForEach(e => EmailInfos.Instance.AddOrUpdate(e));

                                // When the entry id changed and no record with the old id exists
                                // for this folder path, the old copy is kept under a fresh Id
                                // instead of being lost.
                                if (_processData.EmailInfo.EmailId != oldEmailInfo.EmailId && !EmailInfos.Instance.GetContainsEntryId(folderPath, oldEmailInfo.EmailId))
                                {
                                    oldEmailInfo.Id = EmailInfos.Instance.GetNewId();
                                    EmailInfos.Instance.AddOrUpdate(oldEmailInfo);
                                }

                                if (!_processData.TestMode)
                                {
                                    _processData.IPCData.PostProcessSuccessCount += _processData.GetSuccessfulProcessingsCount();
                                    _processData.IPCData.PostProcessNotOverwrittenCount += _processData.GetNotOverwrittenCount();
                                }
                            }
                            else if (!_processData.TestMode)
                            {
                                // Counts one error per email, however many profiles failed.
                                _processData.IPCData.PostProcessErrorCount++;
                            }

                            if (_processData.CatchUpInfo.SendAutoReplies && !_processData.EmailWasIgnored)
                            {
                                // Sets _taskObjects.EmailInfo to the current
                                // _processData.EmailInfo before the replies read it.
                                _taskObjects.EmailInfo = _processData.EmailInfo;
                                AutoReplyManager.SendReplies(_processData.EmailInfo.EmailId, _processData.GetCurrentProcessedItemsAsList(), _processData.Profiles, _taskObjects);
                            }

                            // Cleared only in this branch, after ProcessAfterSuccess has used the
                            // managers for this email.
                            _processData.EmailManagers.Clear();

                            if (Options.Instance.Processing.PauseUntilProcessingNextMessage > 0)
                            {
                                _processData.DelaySubsequentProcessing();
                            }
                        }
                        else
                        {
                            // Records that no profile processed the email, without a
                            // DecryptionFailed flag.
                            var item = new ProcessedItem()
                            {
                                ProcessType = _processData.ProcessType,
                                ProcessedDate = _processData.ProcessedDate,
                                EmailInfoId = _processData.EmailInfo.Id
                            };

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

                    // The EmailInfo is skipped only when no profile processed it, it was ignored
                    // and decryption did not fail.
                    if (_processData.GetEmailHasBeenProcessedByAnyProfile() || !_processData.EmailWasIgnored || _processData.EmailInfo.DecryptionFailed)
                    {
                        EmailInfos.Instance.AddOrUpdate(_processData.EmailInfo);
                    }

                    if (!_processData.TestMode)
                    {
                        // Stored as ticks after every email that exists, including ignored and
                        // failed ones.
                        _processData.IPCData.LastProcessedSubsequently = DateTime.Now.Ticks;
                    }
                }
            }
            catch (Exception e)
            {
                // The caller's loop continues with the next index after this is logged.
                ErrorLog.Instance.Add(new ErrorLogItem(e));
            }
        }


        /// <summary>
        /// Sums the filtered counts of every folder. A folder that throws adds 0 because
        /// GetFolderEmailCount catches the exception.
        /// </summary>
        private int GetTotalEmailCount()
        {
            var result = 0;
            var folderpaths = SubFolderHelper.GetFolderPathsRDO(_processData.Session, _processData.Profiles);
            foreach (var folderPath in folderpaths)
            {
                result += GetFolderEmailCount(folderPath);
                OutlookHelper.Collect();
            }

            return result;
        }

        /// <summary>
        /// Repeats ProcessFolder's filters, including moving a 23:59:59 end to the next midnight,
        /// so both passes count the same items. Returns 0 on a missing folder or an error.
        /// </summary>
        private int GetFolderEmailCount(string folderPath)
        {
            var result = 0;
            try
            {
                var folder = _processData.Session.GetFolderFromPath(folderPath);
                if (folder != null)
                {
                    var folderItems = folder.Items;
                    if (folderItems != null)
                    {
                        string messageClassFilter = "\"http://schemas.microsoft.com/mapi/proptag/0x001a001e\" = 'IPM' or \"http://schemas.microsoft.com/mapi/proptag/0x001a001e\" Like 'IPM.Note%' or \"http://schemas.microsoft.com/mapi/proptag/0x001a001e\" Like 'IPM.Mail%'";
                        folderItems = folderItems.Restrict(messageClassFilter);
                        if (_processData.CatchUpInfo.LimitPeriod)
                        {
                            var from = _processData.CatchUpInfo.DateFrom;
                            var to = _processData.CatchUpInfo.DateTo;
                            if (to.Hour == 23 && to.Minute == 59 && to.Second == 59)
                            {
                                to = to.AddDays(1).Date;
                            }

                            var resString = string.Format("[ReceivedTime] >= '{0}' And [ReceivedTime] <= '{1}'", from.ToString("yyyy-MM-dd HH:mm:00"), to.ToString("yyyy-MM-dd HH:mm:00"));
                            folderItems = folderItems.Restrict(resString);
                        }

                        result += folderItems.Count;
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(e));
            }
            return result;
        }
    }
}
