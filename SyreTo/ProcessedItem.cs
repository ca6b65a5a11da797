/*
 * Records one processed email: sender, entry ID, dates, subject and attachment names taken from an
 * Outlook interop or Redemption mail, plus four typed lists of task results. AddTaskData routes
 * each task result into its list by runtime type, and GetTaskDataList joins them in a fixed order
 * (save attachments, save emails, print, further process) that the profile, status and
 * storage-path queries depend on. The caption and value methods build multi-line strings meant to
 * be shown side by side, line for line, with spaces turned into non-breaking spaces. Short formats
 * cut long texts at 40 characters.
 */
using Redemption;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SyreTo
{
    /// <summary>
    /// Items of this class are what ProcessedItems writes to and reads back from its JSON files, so
    /// property names and defaults here shape how stored items load.
    /// </summary>
    [Serializable]
    public class ProcessedItem
    {
        /// <summary>
        /// Marker for an item with no profile set: ProfileId starts at this value, and
        /// ProcessedItems.Load treats any item still holding it as needing its profile and
        /// further-process entries rebuilt from its task lists.
        /// </summary>
        public const int cProfileIdV1 = -1;

        public enum DataFormats { Short, Long }
        public enum ItemProcessType { Regular, Subsequent }

        /// <summary>
        /// Each new instance gets a fresh Guid; ShallowCopy keeps the same Id, so a copy and its
        /// source share one identity.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public ItemProcessType ProcessType { get; set; }
        public int ProfileId { get; set; } = cProfileIdV1;
        public int EmailInfoId { get; set; } = -1;

        public DateTime ReceivedDate { get; set; }
        public DateTime ProcessedDate { get; set; }

        public string SenderAddress { get; set; }
        public string EmailId { get; set; }
        /// <summary>
        /// Never set by these constructors; it must be non-null before GetData1Values runs, since
        /// that method calls Replace on it.
        /// </summary>
        public string EmailFolderPath { get; set; }
        public string Subject { get; set; }
        public List<string> Attachments { get; set; }
        /// <summary>
        /// ProcessedItems.Clear sets this to false on every stored item instead of removing it.
        /// </summary>
        public bool Visible { get; set; }
        public bool Imported { get; set; }

        public string ProfileName { get; set; }

        public List<TaskDataSaveAttachments> DataListSaveAttachments { get; set; }
        public List<TaskDataSaveEmails> DataListSaveEmails { get; set; }
        public List<TaskDataPrint> DataListPrint { get; set; }
        public List<TaskDataFurtherProcess> DataListFurtherProcess { get; set; }

        // constructors

        public ProcessedItem() : base()
        {
            // Every list starts empty and Subject starts as "", so AddTaskData, Any and
            // string.Join work on an item that was never filled from a mail.
            ProcessType = ItemProcessType.Regular;
            ProcessedDate = DateTime.Now;
            Subject = "";
            Attachments = new List<string>();
            Visible = true;

            DataListSaveAttachments = new List<TaskDataSaveAttachments>();
            DataListSaveEmails = new List<TaskDataSaveEmails>();
            DataListPrint = new List<TaskDataPrint>();
            DataListFurtherProcess = new List<TaskDataFurtherProcess>();
        }

        /// <summary>
        /// Header fields and attachment names are read in two separate try blocks, so a failure in
        /// one part is logged and leaves that part at its defaults while the other part is still
        /// filled.
        /// </summary>
        public ProcessedItem(Microsoft.Office.Interop.Outlook.MailItem email) : this()
        {
            try
            {
                // Sender can be null, and so can its address; either case stores "".
                SenderAddress = (email.Sender?.Address != null) ? email.Sender.Address : "";
                EmailId = email.EntryID;
                ReceivedDate = email.ReceivedTime;
                Subject = email.Subject;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            Attachments = new List<string>();
            try
            {
                Microsoft.Office.Interop.Outlook.Attachments attachments = email.Attachments;
                // Office interop collections are 1-based, so the loop runs from 1 up to and
                // including Count.
                for (int i = 1; i <= attachments.Count; i++)
                {
                    Microsoft.Office.Interop.Outlook.Attachment attachment = attachments[i];
                    Attachments.Add(attachment.DisplayName);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        /// <summary>
        /// Works like the Outlook constructor, but an encrypted message is swapped for its
        /// decrypted form before attachments are read, so attachment names come from the decrypted
        /// content while header fields come from the original object.
        /// </summary>
        public ProcessedItem(Redemption.RDOMail email) : this()
        {
            try
            {
                SenderAddress = (email.Sender?.Address != null) ? email.Sender.Address : "";
                EmailId = email.EntryID;
                ReceivedDate = email.ReceivedTime;
                Subject = email.Subject;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            if (email is Redemption.RDOEncryptedMessage)
            {
                // Reassigns the local parameter only; the fields read above are not re-read from
                // the decrypted message.
                email = ((email as Redemption.RDOEncryptedMessage))?.GetDecryptedMessage();
            }

            Attachments = new List<string>();
            try
            {
                Redemption.RDOAttachments attachments = email.Attachments;
                // Redemption collections are also indexed from 1 to Count inclusive.
                for (int i = 1; i <= attachments.Count; i++)
                {
                    Redemption.RDOAttachment attachment = attachments[i];
                    Attachments.Add(attachment.DisplayName);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        // Set methods

        public void SetAttachmentList(Redemption.RDOAttachments attachments)
        {
            // Replaces the current names rather than appending, so calling it twice does not
            // duplicate entries.
            Attachments.Clear();
            foreach (RDOAttachment attachment in attachments)
            {
                Attachments.Add(attachment.DisplayName);
            }
        }

        // TaskData methods

        public void AddTaskData(TaskData taskData)
        {
            // Dispatches by runtime type; a task of any other type, or null, fails every check and
            // is silently ignored.
            if (taskData is TaskDataSaveAttachments)
            {
                DataListSaveAttachments.Add(taskData as TaskDataSaveAttachments);
            }
            else if (taskData is TaskDataSaveEmails)
            {
                DataListSaveEmails.Add(taskData as TaskDataSaveEmails);
            }
            else if (taskData is TaskDataPrint)
            {
                DataListPrint.Add(taskData as TaskDataPrint);
            }
            else if (taskData is TaskDataFurtherProcess)
            {
                DataListFurtherProcess.Add(taskData as TaskDataFurtherProcess);
            }
        }

        /// <summary>
        /// Builds a new list on each call, in a fixed order; changing that order changes which task
        /// GetProfileId and GetProfileName take as first.
        /// </summary>
        public List<TaskData> GetTaskDataList()
        {
            List<TaskData> tasks = new List<TaskData>();
            tasks.AddRange(DataListSaveAttachments);
            tasks.AddRange(DataListSaveEmails);
            tasks.AddRange(DataListPrint);
            tasks.AddRange(DataListFurtherProcess);
            return tasks;
        }

        // Get methods

        public static string ReplaceWhiteSpace(string text)
        {
            // Each space becomes U+00A0, so a label cannot wrap between words and lines stay
            // aligned with their paired captions or values.
            return text.Replace(' ', '\u00A0');
        }

        /// <summary>
        /// Static captions pair line for line with the instance value methods, so each caption must
        /// keep the same number of lines as its value string.
        /// </summary>
        public static string GetProfileCaption()
        {
            return ReplaceWhiteSpace(SharedGlobalStringsV1.Name + ":" + Environment.NewLine + SharedGlobalStringsV1.Aufgabe + ":");
        }

        public string GetProfileValues()
        {
            return ReplaceWhiteSpace(ProfileName + Environment.NewLine + "Todo");
        }

        public static string GetDateCaption()
        {
            return ReplaceWhiteSpace(SharedGlobalStringsV1.Bearbeitet + ":" + Environment.NewLine + SharedGlobalStringsV1.Empfangen);
        }

        public string GetDateValues(CultureInfo cultureInfo)
        {
            // Processed date comes first and received date second, matching the order in
            // GetDateCaption; both use the given culture's default date and time format.
            return ReplaceWhiteSpace(ProcessedDate.ToString(cultureInfo) + Environment.NewLine + ReceivedDate.ToString(cultureInfo));
        }

        public static string GetData1Caption()
        {
            return ReplaceWhiteSpace(SharedGlobalStringsV1.Absender + ":" + Environment.NewLine + SharedGlobalStringsV1.Empfänger + ":");
        }

        public static string GetData2Caption()
        {
            return ReplaceWhiteSpace(SharedGlobalStringsV1.Betreff + ":" + Environment.NewLine + SharedGlobalStringsV1.Anhänge + ":");
        }

        /// <summary>
        /// Captions and values must be requested with the same limitDetails flag, because the short
        /// and long forms produce different line counts.
        /// </summary>
        public string GetStatusCaption(bool limitDetails)
        {
            if (limitDetails)
            {
                return GetStatusCaptionShort();
            }
            return GetStatusCaptionLong();
        }

        /// <summary>
        /// Gives at most two lines: one if anything was printed and one if any email or attachment
        /// was saved. For example, a print plus a saved attachment gives two lines, and only saved
        /// emails gives one.
        /// </summary>
        private string GetStatusCaptionShort()
        {
            string status = "";
            if (DataListPrint.Any())
            {
                status += SharedGlobalStringsV1.Gedruckt + ":";
            }
            if (DataListSaveEmails.Any() || DataListSaveAttachments.Any())
            {
                if (string.IsNullOrEmpty(status))
                {
                    status += SharedGlobalStringsV1.Gespeichert + ":";
                }
                else
                {
                    status += Environment.NewLine + SharedGlobalStringsV1.Gespeichert + ":";
                }
            }
            return ReplaceWhiteSpace(status);
        }

        /// <summary>
        /// Gives one line for any message print, one per printed attachment, one for all saved
        /// emails together and one per saved attachment. For example, one message print, two
        /// printed attachments, three saved emails and one saved attachment give five lines,
        /// matching GetStatusValuesLong.
        /// </summary>
        private string GetStatusCaptionLong()
        {
            string status = "";
            if (DataListPrint.Any(i => i.Type == TaskDataPrint.Types.Message))
            {
                status += SharedGlobalStringsV1.EmailGedruckt + ":";
            }

            // The loop variable is unused; the loop only adds one caption line per printed
            // attachment.
            foreach (TaskDataPrint task in DataListPrint.Where(i => i.Type == TaskDataPrint.Types.Attachment))
            {
                if (string.IsNullOrEmpty(status))
                {
                    status += SharedGlobalStringsV1.AnlageGedruckt + ":";
                }
                else
                {
                    status += Environment.NewLine + SharedGlobalStringsV1.AnlageGedruckt + ":";
                }
            }

            if (DataListSaveEmails.Any())
            {
                if (string.IsNullOrEmpty(status))
                {
                    status += SharedGlobalStringsV1.EmailGespeichert + ":";
                }
                else
                {
                    status += Environment.NewLine + SharedGlobalStringsV1.EmailGespeichert + ":";
                }
            }

            foreach (TaskDataSaveAttachments task in DataListSaveAttachments)
            {
                if (string.IsNullOrEmpty(status))
                {
                    status += SharedGlobalStringsV1.AnlageGespeichert + ":";
                }
                else
                {
                    status += Environment.NewLine + SharedGlobalStringsV1.AnlageGespeichert + ":";
                }
            }

            return ReplaceWhiteSpace(status);
        }

        public string GetStatusValues(bool limitDetails)
        {
            if (limitDetails)
            {
                return GetStatusValuesShort();
            }
            return GetStatusValuesLong();
        }

        /// <summary>
        /// Builds at most two lines to match GetStatusCaptionShort: a print line (message and/or
        /// attachment count) and a save line (saved email and/or attachment count). The types set
        /// records which lines already hold text, so the saved-attachment count knows whether to
        /// join with ", ", start a new line, or stand alone.
        /// </summary>
        private string GetStatusValuesShort()
        {
            string status = "";
            HashSet<Task.Types> types = new HashSet<Task.Types>();
            if (DataListPrint.Any(i => i.Type == TaskDataPrint.Types.Message))
            {
                status += SharedGlobalStringsV1.Email;
                types.Add(Task.Types.Print);
            }
            if (DataListPrint.Any(t => t.Type == TaskDataPrint.Types.Attachment))
            {
                int count = DataListPrint.Count(t => t.Type == TaskDataPrint.Types.Attachment);
                // A count of 1 picks Anhang and any other count picks Anhänge; for example, three
                // printed attachments give "3 " followed by Anhänge.
                string text = string.Format("{0} {1}", count, (count == 1) ? SharedGlobalStringsV1.Anhang : SharedGlobalStringsV1.Anhänge);
                if (string.IsNullOrEmpty(status))
                {
                    status += text;
                }
                else
                {
                    status += ", " + text;
                }
                types.Add(Task.Types.Print);
            }

            if (DataListSaveEmails.Any())
            {
                if (string.IsNullOrEmpty(status))
                {
                    status += SharedGlobalStringsV1.Email;
                }
                else
                {
                    status += Environment.NewLine + SharedGlobalStringsV1.Email;
                }
                types.Add(Task.Types.SaveEmail);
            }
            if (DataListSaveAttachments.Any())
            {
                int count = DataListSaveAttachments.Count();
                string text = string.Format("{0} {1}", count, (count == 1) ? SharedGlobalStringsV1.Anhang : SharedGlobalStringsV1.Anhänge);
                // Example: one printed attachment, one saved email and three saved attachments
                // give the print count on line one and the email and ", 3 " plus Anhänge on line
                // two. With no saved email but a print line, the count goes on a new line.
                if (types.Contains(Task.Types.SaveEmail))
                {
                    status += ", " + text;
                }
                else if (types.Contains(Task.Types.Print))
                {
                    status += Environment.NewLine + text;
                }
                else
                {
                    status += text;
                }
            }

            return ReplaceWhiteSpace(status);
        }

        /// <summary>
        /// Produces the values matching GetStatusCaptionLong line for line, appending each task's
        /// formatted error message to its name or path.
        /// </summary>
        private string GetStatusValuesLong()
        {
            string status = "";
            if (DataListPrint.Any(i => i.Type == TaskDataPrint.Types.Message))
            {
                // An empty subject still takes its line, so the values below stay beside their
                // captions.
                status += string.IsNullOrEmpty(Subject) ? " " : Subject;
            }

            foreach (TaskDataPrint task in DataListPrint.Where(t => t.Type == TaskDataPrint.Types.Attachment))
            {
                if (string.IsNullOrEmpty(status))
                {
                    status += task.AttachmentFileName + task.GetErrorMessageFormatted();
                }
                else
                {
                    status += Environment.NewLine + task.AttachmentFileName + task.GetErrorMessageFormatted();
                }
            }

            if (DataListSaveEmails.Any())
            {
                // Only the first saved email's path is shown, because the caption gives all saved
                // emails a single line.
                TaskDataSaveEmails task = DataListSaveEmails.First();
                if (string.IsNullOrEmpty(status))
                {
                    status += task.FullPath + task.GetErrorMessageFormatted();
                }
                else
                {
                    status += Environment.NewLine + task.FullPath + task.GetErrorMessageFormatted();
                }
            }

            foreach (TaskDataSaveAttachments task in DataListSaveAttachments)
            {
                if (string.IsNullOrEmpty(status))
                {
                    status += task.FullPath + task.GetErrorMessageFormatted();
                }
                else
                {
                    status += Environment.NewLine + task.FullPath + task.GetErrorMessageFormatted();
                }
            }

            return ReplaceWhiteSpace(status);
        }

        /// <summary>
        /// Only the Short format truncates; null passes through unchanged. For example, a
        /// 50-character subject in Short format becomes its first 40 characters plus "...", which
        /// is 43 characters.
        /// </summary>
        private static string GetTextLimited(DataFormats format, string text)
        {
            if (format == DataFormats.Short && text != null && text.Length > 40)
            {
                return text.Substring(0, 40) + "...";
            }
            return text;
        }

        public string GetData1Values(DataFormats format = DataFormats.Short)
        {
            // Every double backslash in the folder path is removed, so a path such as
            // \\Mailbox\Inbox shows as Mailbox\Inbox, and each line is truncated separately.
            return ReplaceWhiteSpace(GetTextLimited(format, SenderAddress) + Environment.NewLine + GetTextLimited(format, EmailFolderPath.Replace(@"\\", "")));
        }

        public string GetData2Values(DataFormats format = DataFormats.Short)
        {
            // Attachment names are joined with "; " before truncation, so two names a.pdf and
            // b.txt become "a.pdf; b.txt" and the 40-character limit applies to the whole joined
            // string.
            return ReplaceWhiteSpace(GetTextLimited(format, Subject) + Environment.NewLine + GetTextLimited(format, string.Join("; ", Attachments)));
        }

        /// <summary>
        /// Takes the profile of the first task in GetTaskDataList order, or cProfileIdV1 when the
        /// item has no tasks.
        /// </summary>
        public int GetProfileId()
        {
            int id = cProfileIdV1;
            List<TaskData> list = GetTaskDataList();
            if (list.Any())
            {
                id = list.First().ProfileId;
            }
            return id;
        }

        public string GetProfileName()
        {
            // Returns "" when there are no tasks, parallel to GetProfileId.
            string name = "";
            List<TaskData> list = GetTaskDataList();
            if (list.Any())
            {
                name = list.First().ProfileName;
            }
            return name;
        }

        /// <summary>
        /// Ranks statuses as Error, then Success, then NotOverwritten, then NoMatch. One Error task
        /// outweighs any number of successes, and an empty task list gives NoMatch. The initial
        /// None is always overwritten.
        /// </summary>
        public TaskData.TaskProcessStatus GetProcessStatus()
        {
            TaskData.TaskProcessStatus taskProcessStatus = TaskData.TaskProcessStatus.None;
            List<TaskData> taskDataList = GetTaskDataList();
            if (taskDataList.Any(t => t.ProcessStatus == TaskData.TaskProcessStatus.Error))
            {
                taskProcessStatus = TaskData.TaskProcessStatus.Error;
            }
            else if (taskDataList.Any(t => t.ProcessStatus == TaskData.TaskProcessStatus.Success))
            {
                taskProcessStatus = TaskData.TaskProcessStatus.Success;
            }
            else if (taskDataList.Any(t => t.ProcessStatus == TaskData.TaskProcessStatus.NotOverwritten))
            {
                taskProcessStatus = TaskData.TaskProcessStatus.NotOverwritten;
            }
            else
            {
                taskProcessStatus = TaskData.TaskProcessStatus.NoMatch;
            }
            return taskProcessStatus;
        }

        /// <summary>
        /// Error outweighs Success, and an empty list or a list with neither gives None.
        /// </summary>
        public TaskData.TaskExecutionStatus GetExecutionStatus()
        {
            TaskData.TaskExecutionStatus taskExecutionStatus = TaskData.TaskExecutionStatus.None;
            List<TaskData> taskDataList = GetTaskDataList();
            if (taskDataList.Any(t => t.ExecutionStatus == TaskData.TaskExecutionStatus.Error))
            {
                taskExecutionStatus = TaskData.TaskExecutionStatus.Error;
            }
            else if (taskDataList.Any(t => t.ExecutionStatus == TaskData.TaskExecutionStatus.Success))
            {
                taskExecutionStatus = TaskData.TaskExecutionStatus.Success;
            }
            else
            {
                taskExecutionStatus = TaskData.TaskExecutionStatus.None;
            }
            return taskExecutionStatus;
        }

        public List<string> GetStoragePaths()
        {
            // Tasks that do not implement IGetTaskDataFullname are skipped; paths come in
            // GetTaskDataList order and may repeat.
            return GetTaskDataList().Where(t => t is IGetTaskDataFullname).Select(t => (t as IGetTaskDataFullname).FullPath).ToList();
        }

        public ProcessedItem ShallowCopy()
        {
            // MemberwiseClone copies references, so the copy shares the Attachments and task lists
            // with the original; changes to those lists show in both.
            return (ProcessedItem)MemberwiseClone();
        }
    }
}
