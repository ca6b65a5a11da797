/*
 * Runs the post-processing actions of a mail through one pipeline that serves two mail APIs. The
 * public entry points wrap an Outlook MailItem or a Redemption RDOMail in a MailActions adapter
 * and pass it to the private ProcessAfterSuccess, which pairs each manager with the ProcessedItem
 * of this run. Each action builds a TaskData and runs through Run, so an exception becomes an
 * Error status on that TaskData instead of ending the loop; the TaskData is then attached to the
 * item. Copies report back legacy EmailInfos through the out list, and moves may rewrite the
 * EmailInfo's folder path and id. Attachment replacement can also be started later on its own,
 * which reopens the mail by its id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using Exception = System.Exception;

namespace CysaVik.Classes
{
    /// <summary>
    /// The actions after a successful processing. Every profile that processed the mail brings its
    /// own EmailManager; the actions run in phases over all of them: copies (from the untouched
    /// mail), forwards and redirects (before the mail gets a prefix), mark/categorize/prefix,
    /// replacement of extracted attachments (after the forwards, which send the real files), and
    /// the moves last, since they change the mail's folder. One failing action does not stop the
    /// others; each is recorded on the profile's processed item of this run.
    /// </summary>
    public partial class EmailManager
    {
        /// <summary>
        /// Appended to an attachment's name to form the link attachment's name. The same name is
        /// written back into EmailInfo.Attachments, so the record matches the mail: "report.pdf"
        /// becomes "report.pdf.attlnk".
        /// </summary>
        public const string cLinkExtension = ".attlnk";

        /// <summary>
        /// The out list is created before the null check, so callers get an empty list rather than
        /// null when no mail is passed. The RDO overload below does the same.
        /// </summary>
        public static void ProcessAfterSuccess(MailItem mail, Application outlookApplication, RDOSession session, List<EmailManager> emailManagers, EmailInfo emailInfo, DateTime processedDate, out List<EmailInfo> legacyEmailInfos)
        {
            legacyEmailInfos = new List<EmailInfo>();
            if (mail != null)
                ProcessAfterSuccess(new MailActionsO(mail, outlookApplication, session), emailManagers, emailInfo, processedDate, legacyEmailInfos);
        }

        /// <summary>
        /// When no session is given, the RDOMail's own session is used instead.
        /// </summary>
        public static void ProcessAfterSuccess(RDOMail mail, Application outlookApplication, RDOSession session, List<EmailManager> emailManagers, EmailInfo emailInfo, DateTime processedDate, out List<EmailInfo> legacyEmailInfos)
        {
            legacyEmailInfos = new List<EmailInfo>();
            if (mail != null)
                ProcessAfterSuccess(new MailActionsRDO(mail, session ?? mail.Session), emailManagers, emailInfo, processedDate, legacyEmailInfos);
        }

        /// <summary>
        /// Replaces the saved attachments of a mail by links to their files once the profile's
        /// postponement is over. A mail that cannot be opened fails all its items, so they are not
        /// tried again on every pass.
        /// </summary>
        public static void ReplaceExtractedAttachmentsPostponed(Application outlookApplication, EmailInfo emailInfo, List<TaskDataReplaceAttachments> taskDataReplaceAttachments)
        {
            MailItem mail;
            try
            {
                var nameSpace = outlookApplication.GetNamespace("MAPI");
                var folder = OutlookHelper.GetFolderFromPath(nameSpace, emailInfo.CurrentEmailFolderPath);
                // When the folder is found, the lookup is bound to that folder's store. Otherwise
                // GetItemFromID gets the id alone and searches the default store.
                mail = (folder != null ? nameSpace.GetItemFromID(emailInfo.EmailId, folder.StoreID) : nameSpace.GetItemFromID(emailInfo.EmailId)) as MailItem;
                // An item of another type casts to null here and is treated like a mail that no
                // longer exists.
                if (mail == null)
                    throw new InvalidOperationException(string.Format(SharedGlobalStrings.EmailExistiertNichtMehr, emailInfo.Subject));
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, emailInfo.CurrentEmailFolderPath));
                taskDataReplaceAttachments.ForEach(t => t.SetAsFailed(ex.Message));
                return;
            }
            // The adapter is built without a Redemption session. ReplaceAttachments uses none of
            // the operations that depend on one.
            ReplaceAttachments(new MailActionsO(mail, outlookApplication, null), emailInfo, taskDataReplaceAttachments);
        }

        /// <summary>
        /// Every phase loops over the same managers list, so the order within a phase follows the
        /// order of emailManagers. The processed items of all managers are fetched, and created
        /// where missing, before any action runs.
        /// </summary>
        private static void ProcessAfterSuccess(MailActions mail, List<EmailManager> emailManagers, EmailInfo emailInfo, DateTime processedDate, List<EmailInfo> legacyEmailInfos)
        {
            // A profile's manager is added once per successful task, so duplicates are dropped.
            var managers = (emailManagers ?? new List<EmailManager>()).Where(m => m != null).Distinct()
                .Select(m => (Manager: m, Item: GetProcessedItem(emailInfo, m.ProfileId, processedDate))).ToList();

            // Copies run first, on the unchanged mail, so the copy carries neither the prefix nor
            // the categories added below. The copy gets its own operations instead.
            foreach (var (m, item) in managers.Where(x => x.Manager.CopyEmail))
                m.Copy(mail, emailInfo, item, legacyEmailInfos);

            // ForwardItems may be null, and only an active list is sent. Each of its items is a
            // separate forward with its own recipients and filters.
            foreach (var (m, item) in managers.Where(x => x.Manager.ForwardItems?.Active == true))
                foreach (var forwardItem in m.ForwardItems.Items)
                    Send(mail, item, TaskDataNotify.Types.Forward, forwardItem.Recipients, forwardItem);

            foreach (var (m, item) in managers.Where(x => x.Manager.RedirectEmail))
                Send(mail, item, TaskDataNotify.Types.Redirect, m.RedirectEmailTo, null);

            // This runs for every manager, even one with no operation set; RunEmailOperations then
            // records nothing. The read receipt is suppressed only when the profile's
            // ReceiptOption is WithoutReceipt.
            foreach (var (m, item) in managers)
                RunEmailOperations(mail, emailInfo, item, TaskDataEmailOperations.Targets.Email, m.MarkEmailAsRead, m.ReceiptOption == ReceiptOptions.WithoutReceipt,
                    m.MarkEmailAsTask, m.AssignCategories ? m.CategoryNames : "", m.AddSubjectPrefix ? m.SubjectPrefix : "");

            // A positive ReplacementPostponement leaves the replacement to
            // ReplaceExtractedAttachmentsPostponed. Here only items that are neither replaced nor
            // already given a status are tried, so items handled before are not done again.
            foreach (var (m, item) in managers.Where(x => x.Manager.ReplaceExtractedAttachments && x.Manager.ReplacementPostponement <= 0))
                ReplaceAttachments(mail, emailInfo, item.DataListReplaceAttachments.Where(t => !t.Replaced && t.ProcessStatus == TaskData.TaskProcessStatus.None).ToList());

            // MoveTo swaps the adapter's wrapped item for the moved one, so nothing after this
            // phase could still use the old item.
            foreach (var (m, item) in managers.Where(x => x.Manager.MoveEmail))
                m.Move(mail, emailInfo, item);
        }

        /// <summary>
        /// Items are keyed by profile and run date. A profile that already has an item for this
        /// processedDate reuses it. Otherwise a new item takes the ProcessType of any other
        /// profile's item from the same run, and falls back to Regular when this run has none.
        /// </summary>
        private static ProcessedItem GetProcessedItem(EmailInfo emailInfo, int profileId, DateTime processedDate)
        {
            var item = emailInfo.ProcessedItems.FirstOrDefault(p => p.ProfileId == profileId && p.ProcessedDate == processedDate);
            if (item == null)
            {
                var sameRun = emailInfo.ProcessedItems.FirstOrDefault(p => p.ProcessedDate == processedDate);
                item = new ProcessedItem { ProcessType = sameRun?.ProcessType ?? ProcessedItem.ItemProcessType.Regular, ProcessedDate = processedDate, EmailInfoId = emailInfo.Id, ProfileId = profileId };
                emailInfo.ProcessedItems.Add(item);
            }
            return item;
        }

        /// <summary>
        /// ProfileName may be null on the item; the task data gets an empty string instead.
        /// </summary>
        private static T NewTaskData<T>(ProcessedItem item) where T : TaskData, new()
        {
            return new T { ProfileId = item.ProfileId, ProfileName = item.ProfileName ?? "" };
        }

        /// <summary>
        /// Runs one action: Success, or Error with the message (and logged) when it throws.
        /// </summary>
        private static bool Run(TaskData taskData, System.Action action)
        {
            try
            {
                action();
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                taskData.ErrorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Recipients may be separated by commas or semicolons, and blanks are dropped. For
        /// example, "A; ,B " gives [A, B]. Null or whitespace gives an empty list, which makes Send
        /// skip the action.
        /// </summary>
        private static List<string> GetAddresses(string text)
        {
            return (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).Where(r => r != "").ToList();
        }

        /// <summary>
        /// Prefixes and category names may hold the mail placeholders of file names ("&lt;Subject&gt;").
        /// </summary>
        private static string GetPlaceholdersReplaced(string text, EmailInfo emailInfo)
        {
            // Only text that contains '<' goes to the replacer, so a plain prefix or category list
            // is returned unchanged.
            return text.Contains("<") ? PlaceholderReplacer.GetEmailPropertiesReplaced(text, emailInfo.GetMailWrapper(), false, true) : text;
        }

        /// <summary>
        /// Adds the names to the mail's categories ("A, B"), keeping those it has; case is ignored.
        /// </summary>
        private static string GetCategoriesJoined(string existing, string names)
        {
            // Existing categories and new names are both split on ',' and ';' and trimmed. For
            // example, existing "Red; blue" with names "Blue, Green" gives "Red, blue, Green": the
            // duplicate keeps its existing spelling, and separators are normalized to ", ".
            var list = (existing ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).Where(c => c != "").ToList();
            foreach (var name in (names ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).Where(c => c != ""))
                if (!list.Contains(name, StringComparer.OrdinalIgnoreCase))
                    list.Add(name);
            return string.Join(", ", list);
        }

        /// <summary>
        /// Folder paths as the watcher and profiles write them: "\\Mailbox\Inbox\Done".
        /// </summary>
        private static string GetNormalizedFolderPath(string folderPath)
        {
            // Backslashes are trimmed from both ends and exactly two are put in front. So
            // "Mailbox\Inbox\" and "\\Mailbox\Inbox" both become "\\Mailbox\Inbox", and null gives
            // "\\".
            return @"\\" + (folderPath ?? "").Trim().Trim('\\');
        }

        /// <summary>
        /// Mark as read (with or without read receipt), mark as task, add categories and subject
        /// prefix on the mail or on a copy. Recorded only when at least one was asked for.
        /// </summary>
        private static void RunEmailOperations(MailActions mail, EmailInfo emailInfo, ProcessedItem item, TaskDataEmailOperations.Targets target,
            bool markAsRead, bool suppressReceipt, bool markAsTask, string categoryNames, string subjectPrefix)
        {
            // One TaskDataEmailOperations holds a part for each operation. Each Run sets only the
            // status of its own part, and UpdateTaskProcessStatus derives the overall status from
            // them afterwards.
            var taskData = NewTaskData<TaskDataEmailOperations>(item);
            taskData.Target = target;

            if (markAsRead)
                Run(taskData.MarkEmailAsRead, () => { mail.MarkRead(suppressReceipt); mail.Save(); });
            if (markAsTask)
                Run(taskData.MarkEmailAsTask, () => { mail.MarkAsTask(); mail.Save(); });
            if (!string.IsNullOrWhiteSpace(categoryNames))
                Run(taskData.AssignCategories, () => { mail.Categories = GetCategoriesJoined(mail.Categories, GetPlaceholdersReplaced(categoryNames, emailInfo)); mail.Save(); });
            if (!string.IsNullOrEmpty(subjectPrefix))
                Run(taskData.AddSubjectPrefix, () =>
                {
                    // Placeholders are expanded first, so the StartsWith check below compares the
                    // subject against the text that would actually be written.
                    var prefix = GetPlaceholdersReplaced(subjectPrefix, emailInfo);
                    var subject = mail.Subject ?? "";
                    // A mail processed again does not get the prefix twice.
                    if (!subject.StartsWith(prefix))
                    {
                        mail.Subject = prefix + subject;
                        mail.Save();
                    }
                });

            taskData.UpdateTaskProcessStatus();
            if (taskData.ProcessStatus != TaskData.TaskProcessStatus.None)
                item.AddTaskData(taskData);
        }

        /// <summary>
        /// The copy is a new mail in the destination: it gets the copy's own operations and a legacy
        /// EmailInfo, so the watcher never processes it.
        /// </summary>
        private void Copy(MailActions mail, EmailInfo emailInfo, ProcessedItem item, List<EmailInfo> legacyEmailInfos)
        {
            // Destination starts as the configured path, so a failed copy still records where it
            // was meant to go. On success it is replaced by the resolved folder path.
            var taskData = NewTaskData<TaskDataCopy>(item);
            taskData.Destination = CopyDestination;
            MailActions copy = null;
            Run(taskData, () =>
            {
                copy = mail.CopyTo(emailInfo, CopyDestination, CopySubDirs, CopyRemoveDecryption, out var destination);
                taskData.Destination = destination;
                // Both folder paths of the legacy record are the destination, since the copy never
                // lived anywhere else. The record is keyed by the copy's own entry id.
                legacyEmailInfos.Add(new EmailInfo { EmailId = copy.EntryID, OriginalEmailFolderPath = destination, CurrentEmailFolderPath = destination, IsLegacyMessage = true });
            });
            item.AddTaskData(taskData);

            if (copy != null)
                RunEmailOperations(copy, emailInfo, item, TaskDataEmailOperations.Targets.Copy, CopyMarkAsRead, true, CopyMarkAsTask, CopyAssignCategories ? CopyCategoryNames : "", CopySubjectPrefix);
        }

        /// <summary>
        /// Forwards (with the forward item's attachment filters) or redirects the mail. A forward
        /// whose filters leave no attachment is not sent and not recorded.
        /// </summary>
        private static void Send(MailActions mail, ProcessedItem item, TaskDataNotify.Types type, string recipients, ForwardItem forwardItem)
        {
            var addresses = GetAddresses(recipients);
            if (!addresses.Any())
                return;

            var taskData = NewTaskData<TaskDataNotify>(item);
            taskData.Type = type;
            taskData.Recipients = addresses;
            // sent starts as true, so a send that throws is still recorded, with Error. Only a
            // forward that returns false, because filtering left no attachment, is dropped.
            var sent = true;
            Run(taskData, () => sent = type == TaskDataNotify.Types.Redirect ? mail.Redirect(addresses) : mail.Forward(forwardItem, addresses));
            if (sent)
                item.AddTaskData(taskData);
        }

        /// <summary>
        /// With MoveNoReprocessing the mail's record follows it, so the watcher knows it in the new
        /// folder; otherwise the record stays and a watched destination processes it again.
        /// </summary>
        private void Move(MailActions mail, EmailInfo emailInfo, ProcessedItem item)
        {
            // As with the copy, the configured destination is recorded first and replaced by the
            // resolved path once the move succeeds.
            var taskData = NewTaskData<TaskDataMove>(item);
            taskData.Destination = MoveDestination;
            Run(taskData, () =>
            {
                mail.MoveTo(emailInfo, MoveDestination, MoveSubDirs, out var destination);
                taskData.Destination = destination;
                if (MoveNoReprocessing)
                {
                    emailInfo.CurrentEmailFolderPath = destination;
                    // The entry id is refreshed because a moved item can get a new id, for example
                    // when it crosses stores. Without this, the record would point at the old id.
                    emailInfo.EmailId = mail.EntryID;
                }
            });
            item.AddTaskData(taskData);
        }

        /// <summary>
        /// Each saved attachment is removed from the mail and a link attachment
        /// ("name.ext.attlnk", holding the saved file's path as UTF-8 text) is added instead. An
        /// attachment no longer in the mail gives NoMatch; a saved file that is gone fails the
        /// item and leaves the attachment in place.
        /// </summary>
        private static void ReplaceAttachments(MailActions mail, EmailInfo emailInfo, List<TaskDataReplaceAttachments> taskDataReplaceAttachments)
        {
            // An empty list returns before any temp folder is created.
            if (!taskDataReplaceAttachments.Any())
                return;

            // All link files of this call are written under one fresh temp folder, which the
            // finally block deletes whatever happens.
            var tempDir = Path.Combine(AppData.GetTempDirectory(), Guid.NewGuid().ToString("N"));
            var replaced = new List<TaskDataReplaceAttachments>();
            try
            {
                Directory.CreateDirectory(tempDir);
                foreach (var taskData in taskDataReplaceAttachments)
                {
                    try
                    {
                        if (!File.Exists(taskData.FullPath))
                        {
                            taskData.SetAsFailed(string.Format(SharedGlobalStrings.DateiExistiertNichtMehr, taskData.FullPath));
                            continue;
                        }
                        var linkName = taskData.OriginalAttachmentName + cLinkExtension;
                        // Each link file gets its own GUID subfolder, so two attachments with the
                        // same name don't collide. Characters invalid in file names become '_'
                        // only in the file name on disk; linkName keeps them. For example,
                        // "a:b.pdf" is written as "a_b.pdf.attlnk" but attached as
                        // "a:b.pdf.attlnk".
                        var linkPath = Path.Combine(tempDir, Guid.NewGuid().ToString("N"), string.Concat(linkName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));
                        Directory.CreateDirectory(Path.GetDirectoryName(linkPath));
                        // UTF-8 without a byte order mark, so the link file holds only the path's
                        // bytes.
                        File.WriteAllText(linkPath, taskData.FullPath, new UTF8Encoding(false));

                        // The attachment is swapped on the item only; nothing is saved until every
                        // item has been tried.
                        if (mail.ReplaceAttachment(taskData.OriginalAttachmentName, linkPath, linkName))
                            replaced.Add(taskData);
                        else
                            taskData.ProcessStatus = TaskData.TaskProcessStatus.NoMatch;
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Add(new ErrorLogItem(ex, taskData.OriginalAttachmentName));
                        taskData.SetAsFailed(ex.Message);
                    }
                }

                if (replaced.Any())
                {
                    try
                    {
                        // One Save commits all replacements together. Replaced and Success are set
                        // only after Save returns, so a failed save leaves every item of this
                        // batch marked failed and none marked replaced.
                        mail.Save();
                        foreach (var taskData in replaced)
                        {
                            taskData.Replaced = true;
                            taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                            // Only the first matching name in the list is renamed; a name that is
                            // not in the list is left alone.
                            var index = emailInfo.Attachments.IndexOf(taskData.OriginalAttachmentName);
                            if (index >= 0)
                                emailInfo.Attachments[index] = taskData.OriginalAttachmentName + cLinkExtension;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Add(new ErrorLogItem(ex));
                        replaced.ForEach(t => t.SetAsFailed(ex.Message));
                    }
                }
            }
            finally
            {
                // Errors while cleaning up are swallowed, so they cannot replace the result or
                // exception of the work above.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        private static bool GetIsValidForwardName(ForwardItem forwardItem, string name)
        {
            // Both filters must pass: the name is checked against FilterForFilename with Contains
            // and against FilterForFilenameDNC with DoesNotContain. A null filter is passed as an
            // empty string.
            return Filter.IsValidProperty(forwardItem.FilterForFilename ?? "", name, Filter.ComparisonOperators.Contains, forwardItem.EvaluateLeadingAndTrailingSpaces)
                && Filter.IsValidProperty(forwardItem.FilterForFilenameDNC ?? "", name, Filter.ComparisonOperators.DoesNotContain, forwardItem.EvaluateLeadingAndTrailingSpaces);
        }

        /// <summary>
        /// Applies a forward item to the attachments of the forward draft: names failing the filters
        /// are removed, ZIP archives are replaced by their valid entries when asked. Inline images
        /// stay. Returns false when filters are set and no attachment is left.
        /// </summary>
        private static bool FilterForwardAttachments(ForwardItem forwardItem, List<(string Name, bool Inline, System.Action<string> SaveAs, System.Action Delete)> attachments, System.Action<string> add, string tempDir)
        {
            // filtered is true when either filter has text. Without filters, every non-inline
            // attachment counts as kept and the method returns true.
            var filtered = !string.IsNullOrWhiteSpace(forwardItem.FilterForFilename) || !string.IsNullOrWhiteSpace(forwardItem.FilterForFilenameDNC);
            var kept = 0;
            foreach (var attachment in attachments.Where(a => !a.Inline))
            {
                // ZIP extraction runs even without filters; then every file entry of the archive
                // is added.
                if (forwardItem.ExtractZIPArchives && (attachment.Name ?? "").EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // The archive is saved under a GUID name in the shared temp folder. Each entry
                    // below goes into its own GUID subfolder, so entries with the same file name
                    // from different archives or subfolders don't overwrite each other.
                    var zipPath = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".zip");
                    attachment.SaveAs(zipPath);
                    using (var zip = ZipFile.Read(zipPath))
                    {
                        foreach (var entry in zip.Entries.Where(e => !e.IsDirectory))
                        {
                            // Only the entry's last path segment is kept, so folders inside the
                            // archive are flattened. TrimEnd('/') removes a trailing slash first.
                            var name = Path.GetFileName(entry.FileName.TrimEnd('/'));
                            if (filtered && !GetIsValidForwardName(forwardItem, name))
                                continue;
                            var entryPath = Path.Combine(tempDir, Guid.NewGuid().ToString("N"), name);
                            Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                            using (var stream = File.Create(entryPath))
                            {
                                // Without a password, entries are extracted plainly; with one,
                                // every entry is extracted with that password.
                                if (string.IsNullOrEmpty(forwardItem.ZIPPassword))
                                    entry.Extract(stream);
                                else
                                    entry.ExtractWithPassword(stream, forwardItem.ZIPPassword);
                            }
                            // Each extracted file is attached to the forward draft and counts as
                            // kept.
                            add(entryPath);
                            kept++;
                        }
                    }
                    // The archive itself is removed even when none of its entries passed. So an
                    // archive whose entries all fail the filters adds nothing, and if it was the
                    // only attachment the method returns false.
                    attachment.Delete();
                }
                else if (filtered && !GetIsValidForwardName(forwardItem, attachment.Name))
                    attachment.Delete();
                else
                    kept++;
            }
            // For example, with filters set and three attachments of which one passes, kept is 1
            // and the result is true. If none passes, the result is false and the caller sends
            // nothing.
            return !filtered || kept > 0;
        }

        /// <summary>
        /// What the actions need from a mail, for an Outlook item and for a Redemption mail.
        /// </summary>
        private abstract class MailActions
        {
            public abstract string EntryID { get; }
            public abstract string Subject { get; set; }
            public abstract string Categories { get; set; }
            public abstract void MarkRead(bool suppressReceipt);
            public abstract void MarkAsTask();
            public abstract void Save();
            public abstract MailActions CopyTo(EmailInfo emailInfo, string fixedPath, string subDirs, bool removeEncryption, out string destination);
            public abstract void MoveTo(EmailInfo emailInfo, string fixedPath, string subDirs, out string destination);
            public abstract bool Forward(ForwardItem forwardItem, List<string> recipients);
            public abstract bool Redirect(List<string> recipients);
            public abstract bool ReplaceAttachment(string attachmentName, string linkPath, string linkName);

            /// <summary>
            /// A null folder means the destination could not be resolved; the action then fails
            /// with the configured path as the message. Otherwise the resolved path is normalized
            /// the same way the watcher writes paths.
            /// </summary>
            protected static string GetDestination(object folder, string fixedPath, string fullDestinationPath)
            {
                if (folder == null)
                    throw new DirectoryNotFoundException(fixedPath);
                return GetNormalizedFolderPath(fullDestinationPath);
            }

            /// <summary>
            /// Runs the send with a temporary folder for extracted files, removed afterwards.
            /// </summary>
            protected static bool WithTempDir(Func<string, bool> send)
            {
                var tempDir = Path.Combine(AppData.GetTempDirectory(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                try { return send(tempDir); }
                finally { try { Directory.Delete(tempDir, true); } catch { } }
            }
        }

        private class MailActionsO : MailActions
        {
            /// <summary>
            /// Not readonly, because MoveTo replaces it with the moved item.
            /// </summary>
            private MailItem _mail;
            private readonly Application _application;
            /// <summary>
            /// May be null, as it is for the postponed replacement; then no Redemption message is
            /// looked up.
            /// </summary>
            private readonly RDOSession _session;

            public MailActionsO(MailItem mail, Application application, RDOSession session)
            {
                _mail = mail;
                _application = application;
                _session = session;
            }

            public override string EntryID => _mail.EntryID;
            public override string Subject { get => _mail.Subject; set => _mail.Subject = value; }
            public override string Categories { get => _mail.Categories; set => _mail.Categories = value; }
            /// <summary>
            /// The mail is flagged with no due date; the Redemption adapter does the same.
            /// </summary>
            public override void MarkAsTask() => _mail.MarkAsTask(OlMarkInterval.olMarkNoDate);
            public override void Save() => _mail.Save();

            /// <summary>
            /// Outlook has no read receipt of its own; Redemption's MarkRead sends it when logged on.
            /// </summary>
            public override void MarkRead(bool suppressReceipt)
            {
                if (!suppressReceipt)
                    GetRDOMail()?.MarkRead(false);
                // UnRead is set on the Outlook item in every case, so the mail is marked read even
                // when there is no session or the receipt is suppressed.
                _mail.UnRead = false;
            }

            private RDOMail GetRDOMail()
            {
                // A null session or a null MAPIOBJECT yields null, and the callers fall back to
                // the Outlook-only path.
                return _session?.MAPIOBJECT != null ? _session.GetMessageFromID(_mail.EntryID) : null;
            }

            /// <summary>
            /// Decryption is removed through Redemption: the decrypted content is copied.
            /// </summary>
            public override MailActions CopyTo(EmailInfo emailInfo, string fixedPath, string subDirs, bool removeEncryption, out string destination)
            {
                // The decrypted path is taken only when a logged-on session returns an encrypted
                // message. Anything else is copied through Outlook as it is.
                if (removeEncryption && GetRDOMail() is RDOEncryptedMessage encrypted)
                {
                    var rdoFolder = OutlookHelper.GetDestinationFolder(_session, emailInfo, fixedPath, subDirs, out var rdoPath);
                    destination = GetDestination(rdoFolder, fixedPath, rdoPath);
                    // The copy is wrapped in the RDO adapter, so its later operations go through
                    // Redemption.
                    return new MailActionsRDO(encrypted.GetDecryptedMessage().CopyTo(rdoFolder), _session);
                }
                var folder = OutlookHelper.GetDestinationFolder(_application.GetNamespace("MAPI"), emailInfo, fixedPath, subDirs, out var path);
                destination = GetDestination(folder, fixedPath, path);
                // Copy() creates the duplicate in the source folder, and Move places it in the
                // destination. The item that Move returns is the one wrapped, because it is the
                // copy at its new place.
                MailItem copy = _mail.Copy();
                return new MailActionsO((MailItem)copy.Move(folder), _application, _session);
            }

            public override void MoveTo(EmailInfo emailInfo, string fixedPath, string subDirs, out string destination)
            {
                var folder = OutlookHelper.GetDestinationFolder(_application.GetNamespace("MAPI"), emailInfo, fixedPath, subDirs, out var path);
                destination = GetDestination(folder, fixedPath, path);
                _mail = (MailItem)_mail.Move(folder);
            }

            public override bool Forward(ForwardItem forwardItem, List<string> recipients)
            {
                return WithTempDir(tempDir =>
                {
                    var forward = _mail.Forward();
                    // The draft's HTML is read once and used to tell inline images from real
                    // attachments.
                    var html = forward.HTMLBody ?? "";
                    var attachments = new List<(string, bool, System.Action<string>, System.Action)>();
                    // The list is built in full before filtering, so deleting attachments inside
                    // FilterForwardAttachments does not disturb this enumeration.
                    foreach (Attachment attachment in forward.Attachments)
                    {
                        attachments.Add((attachment.FileName, GetIsInline(attachment, html), p => attachment.SaveAsFile(p), () => attachment.Delete()));
                    }
                    if (!FilterForwardAttachments(forwardItem, attachments, p => forward.Attachments.Add(p), tempDir))
                        return false;
                    forward.To = string.Join(";", recipients);
                    forward.Send();
                    return true;
                });
            }

            private static bool GetIsInline(Attachment attachment, string html)
            {
                try
                {
                    // Reads the attachment's content id by its MAPI property tag. The attachment
                    // counts as inline only if the HTML body references it as "cid:" followed by
                    // that id; a missing property throws and counts as not inline.
                    string contentId = attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001E")?.ToString();
                    return !string.IsNullOrWhiteSpace(contentId) && html.Contains("cid:" + contentId);
                }
                catch { return false; }
            }

            /// <summary>
            /// A redirect passes the mail on unchanged: the forward gets back the original subject
            /// and body.
            /// </summary>
            public override bool Redirect(List<string> recipients)
            {
                // Unlike Forward, no attachment filter is applied, and the method never returns
                // false.
                var redirect = _mail.Forward();
                redirect.Subject = _mail.Subject;
                if (_mail.BodyFormat == OlBodyFormat.olFormatHTML)
                    redirect.HTMLBody = _mail.HTMLBody;
                else
                    redirect.Body = _mail.Body;
                redirect.To = string.Join(";", recipients);
                redirect.Send();
                return true;
            }

            public override bool ReplaceAttachment(string attachmentName, string linkPath, string linkName)
            {
                var attachments = _mail.Attachments;
                for (int i = 1; i <= attachments.Count; i++)
                {
                    var attachment = attachments[i];
                    // By-reference attachments are skipped. The first by-value attachment whose
                    // file name matches exactly, with case, is replaced; a later one with the same
                    // name stays.
                    if (attachment.Type != OlAttachmentType.olByReference && attachment.FileName == attachmentName)
                    {
                        attachment.Delete();
                        _mail.Attachments.Add(linkPath, OlAttachmentType.olByValue, Type.Missing, linkName);
                        return true;
                    }
                }
                return false;
            }
        }

        private class MailActionsRDO : MailActions
        {
            private RDOMail _mail;
            private readonly RDOSession _session;

            public MailActionsRDO(RDOMail mail, RDOSession session)
            {
                _mail = mail;
                _session = session;
            }

            public override string EntryID => _mail.EntryID;
            public override string Subject { get => _mail.Subject; set => _mail.Subject = value; }
            public override string Categories { get => _mail.Categories; set => _mail.Categories = value; }
            public override void MarkRead(bool suppressReceipt) => _mail.MarkRead(suppressReceipt);
            public override void MarkAsTask() => _mail.MarkAsTask(rdoMarkInterval.olMarkNoDate);
            public override void Save() => _mail.Save();

            public override MailActions CopyTo(EmailInfo emailInfo, string fixedPath, string subDirs, bool removeEncryption, out string destination)
            {
                var folder = OutlookHelper.GetDestinationFolder(_session, emailInfo, fixedPath, subDirs, out var path);
                destination = GetDestination(folder, fixedPath, path);
                // Only an RDOEncryptedMessage is decrypted; any other mail is copied as it is.
                var source = removeEncryption && _mail is RDOEncryptedMessage encrypted ? encrypted.GetDecryptedMessage() : _mail;
                return new MailActionsRDO(source.CopyTo(folder), _session);
            }

            public override void MoveTo(EmailInfo emailInfo, string fixedPath, string subDirs, out string destination)
            {
                var folder = OutlookHelper.GetDestinationFolder(_session, emailInfo, fixedPath, subDirs, out var path);
                destination = GetDestination(folder, fixedPath, path);
                // Move returns the item at its new place, which replaces the wrapped mail.
                _mail = _mail.Move(folder);
            }

            public override bool Forward(ForwardItem forwardItem, List<string> recipients)
            {
                return WithTempDir(tempDir =>
                {
                    var forward = _mail.Forward();
                    var attachments = new List<(string, bool, System.Action<string>, System.Action)>();
                    foreach (RDOAttachment attachment in forward.Attachments)
                    {
                        // Here Redemption's Hidden flag decides what counts as inline, where the
                        // Outlook adapter looks for the content id in the HTML.
                        attachments.Add((attachment.FileName, attachment.Hidden, p => attachment.SaveAsFile(p), () => attachment.Delete()));
                    }
                    if (!FilterForwardAttachments(forwardItem, attachments, p => forward.Attachments.Add(p), tempDir))
                        return false;
                    forward.To = string.Join(";", recipients);
                    forward.Send();
                    return true;
                });
            }

            public override bool Redirect(List<string> recipients)
            {
                var redirect = _mail.Forward();
                redirect.Subject = _mail.Subject;
                // BodyFormat is an int here, so it is compared with the integer value of the
                // Outlook enum.
                if (_mail.BodyFormat == (int)OlBodyFormat.olFormatHTML)
                    redirect.HTMLBody = _mail.HTMLBody;
                else
                    redirect.Body = _mail.Body;
                redirect.To = string.Join(";", recipients);
                redirect.Send();
                return true;
            }

            public override bool ReplaceAttachment(string attachmentName, string linkPath, string linkName)
            {
                var attachments = _mail.Attachments;
                for (int i = 1; i <= attachments.Count; i++)
                {
                    var attachment = attachments[i];
                    // The same matching rule as the Outlook adapter: by-reference attachments are
                    // skipped and only the first exact name match is replaced.
                    if (attachment.Type != rdoAttachmentType.olByReference && attachment.FileName == attachmentName)
                    {
                        attachment.Delete();
                        _mail.Attachments.Add(linkPath, rdoAttachmentType.olByValue, Type.Missing, linkName);
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
