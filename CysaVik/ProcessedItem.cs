/*
 * Holds the record of one processed message: which profile handled it, when, whether decryption
 * failed, and one typed list of task results per kind of action. AddTaskData sorts incoming
 * TaskData objects into those lists by runtime type, and the two Get…Joined methods flatten them
 * back in a fixed order for roll-ups such as GetProcessStatus and GetAllMainTasksHadSuccess. The
 * remaining methods build paired label and value texts: each caption method yields labels one per
 * line, and its matching values method yields line contents in the same group order, with every
 * plain space turned into a no-break space. Several outputs depend on the global
 * Options.Instance.Log.ShowRecipient flag and on an EmailInfo from the caller, which the value
 * methods that read it dereference directly.
 */
using CysaVik.Classes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CysaVik
{
    /// <summary>
    /// Marked [Serializable], so the whole object graph, including each TaskData held in the lists,
    /// has to be serializable as well.
    /// </summary>
    [Serializable]
    public class ProcessedItem
    {
        /// <summary>
        /// Sentinel -1 used as the starting value of both ProfileId and EmailInfoId, so either id
        /// reads -1 until something assigns it.
        /// </summary>
        public const int cDefaultProfileId = -1;

        /// <summary>
        /// A new Guid is generated per instance by the initializer; the public setter lets a stored
        /// value replace it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public ItemProcessType ProcessType { get; set; }
        /// <summary>
        /// Set to local time (DateTime.Now) by the constructor; GetDateValues prints it with the
        /// caller's culture.
        /// </summary>
        public DateTime ProcessedDate { get; set; }
        public int EmailInfoId { get; set; } = cDefaultProfileId;
        public bool Imported { get; set; }
        /// <summary>
        /// When true, GetProcessStatus reports Error even if every task list is empty, GetIsNoMatch
        /// returns false, and both long status texts start with a decryption line.
        /// </summary>
        public bool DecryptionFailed { get; set; }
        public int ProfileId { get; set; } = cDefaultProfileId;
        /// <summary>
        /// Shown by GetProfileValues; null or empty prints as an empty line.
        /// </summary>
        public string ProfileName { get; set; }
        /// <summary>
        /// One list per task kind, filled by AddTaskData. The setters are public, and the methods
        /// here use these lists without null checks, so a caller that replaces a list must not set
        /// it to null.
        /// </summary>
        public List<TaskDataSaveAttachments> DataListSaveAttachments { get; set; }
        public List<TaskDataSaveEmails> DataListSaveEmails { get; set; }
        public List<TaskDataPrint> DataListPrint { get; set; }
        public List<TaskDataPseudoProcessing> DataListPseudoProcessing { get; set; }
        public List<TaskDataNotify> DataListNotify { get; set; }
        public List<TaskDataMove> DataListMove { get; set; }
        public List<TaskDataCopy> DataListCopy { get; set; }
        public List<TaskDataConfirm> DataListConfirm { get; set; }
        public List<TaskDataReplaceAttachments> DataListReplaceAttachments { get; set; }
        public List<TaskDataFurtherProcess> DataListFurtherProcess { get; set; }
        public List<TaskDataEmailOperations> DataListEmailOperations { get; set; }

        /// <summary>
        /// Starts as a Regular item stamped with the current local time, with every task list empty
        /// so AddTaskData and the joins can run at once.
        /// </summary>
        public ProcessedItem()
        {
            ProcessType = ItemProcessType.Regular;
            ProcessedDate = DateTime.Now;

            DataListSaveAttachments = new List<TaskDataSaveAttachments>();
            DataListSaveEmails = new List<TaskDataSaveEmails>();
            DataListPrint = new List<TaskDataPrint>();
            DataListPseudoProcessing = new List<TaskDataPseudoProcessing>();
            DataListNotify = new List<TaskDataNotify>();
            DataListMove = new List<TaskDataMove>();
            DataListCopy = new List<TaskDataCopy>();
            DataListConfirm = new List<TaskDataConfirm>();
            DataListReplaceAttachments = new List<TaskDataReplaceAttachments>();
            DataListFurtherProcess = new List<TaskDataFurtherProcess>();
            DataListEmailOperations = new List<TaskDataEmailOperations>();
        }

        /// <summary>
        /// Regular is what the constructor sets; nothing in this class reads the value back.
        /// </summary>
        public enum ItemProcessType
        {
            Regular,
            Subsequent
        }

        /// <summary>
        /// Selects truncation in GetTextLimited: Short cuts long texts to 40 characters plus an
        /// ellipsis, Long returns them whole.
        /// </summary>
        public enum DataFormats
        {
            Short,
            Long
        }

        /// <summary>
        /// Routes a result to the list of its runtime type by trying each as-cast in turn; the
        /// first match wins, so if one task type derived from another listed earlier it would land
        /// in the earlier list. A null argument, or a TaskData of a type not listed here, is
        /// dropped without error.
        /// </summary>
        public void AddTaskData(TaskData taskData)
        {
            if (taskData as TaskDataSaveAttachments != null)
                DataListSaveAttachments.Add(taskData as TaskDataSaveAttachments);
            else if (taskData as TaskDataSaveEmails != null)
                DataListSaveEmails.Add(taskData as TaskDataSaveEmails);
            else if (taskData as TaskDataPrint != null)
                DataListPrint.Add(taskData as TaskDataPrint);
            else if (taskData as TaskDataPseudoProcessing != null)
                DataListPseudoProcessing.Add(taskData as TaskDataPseudoProcessing);
            else if (taskData as TaskDataNotify != null)
                DataListNotify.Add(taskData as TaskDataNotify);
            else if (taskData as TaskDataMove != null)
                DataListMove.Add(taskData as TaskDataMove);
            else if (taskData as TaskDataCopy != null)
                DataListCopy.Add(taskData as TaskDataCopy);
            else if (taskData as TaskDataConfirm != null)
                DataListConfirm.Add(taskData as TaskDataConfirm);
            else if (taskData as TaskDataReplaceAttachments != null)
                DataListReplaceAttachments.Add(taskData as TaskDataReplaceAttachments);
            else if (taskData as TaskDataFurtherProcess != null)
                DataListFurtherProcess.Add(taskData as TaskDataFurtherProcess);
            else if (taskData as TaskDataEmailOperations != null)
                DataListEmailOperations.Add(taskData as TaskDataEmailOperations);
        }

        /// <summary>
        /// Builds a new list, so adding to or removing from the result leaves this item's lists
        /// unchanged, though the TaskData objects themselves are shared. The order is fixed (save
        /// attachments, save emails, print, pseudo, notify, move, copy, confirm, replace, further
        /// process, email operations), and GetStoragePaths returns paths in that order.
        /// </summary>
        public List<TaskData> GetTaskDataListJoined()
        {
            List<TaskData> list = new List<TaskData>();

            list.AddRange(DataListSaveAttachments);
            list.AddRange(DataListSaveEmails);
            list.AddRange(DataListPrint);
            list.AddRange(DataListPseudoProcessing);
            list.AddRange(DataListNotify);
            list.AddRange(DataListMove);
            list.AddRange(DataListCopy);
            list.AddRange(DataListConfirm);
            list.AddRange(DataListReplaceAttachments);
            list.AddRange(DataListFurtherProcess);
            list.AddRange(DataListEmailOperations);

            return list;
        }

        /// <summary>
        /// Only five kinds count as main tasks: save attachments, save emails, print, confirm and
        /// further process. Pseudo, notify, move, copy, replace and email-operation entries are
        /// left out, so their status never affects GetAllMainTasksHadSuccess or
        /// GetAnyMainTaskHadErrors.
        /// </summary>
        public List<TaskData> GetMainTaskDataListJoined()
        {
            List<TaskData> list = new List<TaskData>();

            list.AddRange(DataListSaveAttachments);
            list.AddRange(DataListSaveEmails);
            list.AddRange(DataListPrint);
            list.AddRange(DataListConfirm);
            list.AddRange(DataListFurtherProcess);

            return list;
        }

        /// <summary>
        /// Turns each ordinary space into a no-break space (U+00A0), so a renderer that wraps at
        /// spaces keeps a label or value together; null yields an empty string. Tabs and newlines
        /// are untouched, which keeps the Environment.NewLine separators working.
        /// </summary>
        public static string ReplaceWhiteSpace(string text)
        {
            return (text ?? "").Replace(' ', '\u00A0');
        }

        /// <summary>
        /// Two labels on two lines, matching the name line and task line that GetProfileValues
        /// returns.
        /// </summary>
        public static string GetProfileCaption()
        {
            return ReplaceWhiteSpace(SharedGlobalStrings.Name + ":" + Environment.NewLine + SharedGlobalStrings.Aufgabe + ":");
        }

        /// <summary>
        /// The name comes from the stored ProfileName, not from the profile argument; the profile
        /// only supplies its task-type text, and a null profile leaves the second line empty.
        /// Applying ReplaceWhiteSpace twice to the task text does no harm because the first pass
        /// leaves no plain spaces.
        /// </summary>
        public string GetProfileValues(Profile profile)
        {
            string profileTask = (profile == null) ? "" : ReplaceWhiteSpace(profile.GetTaskTypeAsString());

            return ReplaceWhiteSpace(
                (string.IsNullOrEmpty(ProfileName) ? "" : ProfileName) +
                Environment.NewLine +
                profileTask);
        }

        /// <summary>
        /// Two labels whose order matches GetDateValues: the processing date first, the received
        /// date second.
        /// </summary>
        public static string GetDateCaption()
        {
            return ReplaceWhiteSpace(SharedGlobalStrings.Verarbeitet + ":" + Environment.NewLine + SharedGlobalStrings.Empfangen + ":");
        }

        /// <summary>
        /// DateTime.ToString with a culture uses that culture's general date and time pattern;
        /// emailInfo is dereferenced, so a null one throws.
        /// </summary>
        public string GetDateValues(EmailInfo emailInfo, CultureInfo cultureInfo)
        {
            return ReplaceWhiteSpace(
                ProcessedDate.ToString(cultureInfo) +
                Environment.NewLine +
                emailInfo.ReceivedDate.ToString(cultureInfo));
        }

        /// <summary>
        /// Returns three labels when the ShowRecipient option is on and two when it is off;
        /// GetData1Values reads the same option, so both sides have the same line count as long as
        /// the option does not change between the two calls.
        /// </summary>
        public static string GetData1Caption()
        {
            string caption = "";
            if (Options.Instance.Log.ShowRecipient)
                caption = SharedGlobalStrings.Absender + ":" + Environment.NewLine +
                    SharedGlobalStrings.Empfänger + ":" + Environment.NewLine +
                    SharedGlobalStrings.EMailOrdnerEinzahl + ":";
            else
                caption = SharedGlobalStrings.Absender + ":" + Environment.NewLine +
                    SharedGlobalStrings.EMailOrdnerEinzahl + ":";

            return ReplaceWhiteSpace(caption);
        }

        /// <summary>
        /// Two labels that pair with the subject line and attachment line of GetData2Values.
        /// </summary>
        public static string GetData2Caption()
        {
            return ReplaceWhiteSpace(SharedGlobalStrings.Betreff + ":" + Environment.NewLine + SharedGlobalStrings.Anhänge + ":");
        }

        /// <summary>
        /// limitDetails picks a single Status label, or a multi-line label list that is built in
        /// the same group order as GetStatusValuesLong.
        /// </summary>
        public string GetStatusCaption(bool limitDetails)
        {
            if (limitDetails)
                return GetStatusCaptionShort();
            else
                return GetStatusCaptionLong();
        }

        private string GetStatusCaptionShort()
        {
            return ReplaceWhiteSpace("Status:");
        }

        /// <summary>
        /// Adds one label per task entry, walking the lists in the same group order as
        /// GetStatusValuesLong. With no entries and no decryption failure the result is an empty
        /// string.
        /// </summary>
        private string GetStatusCaptionLong()
        {
            string result = "";
            // Local helper that puts a newline only between lines, never before the first or after
            // the last.
            void AddLine(string text)
            {
                if (string.IsNullOrEmpty(result))
                    result += text;
                else
                    result += Environment.NewLine + text;
            }

            // Appended directly rather than through AddLine; since this is the first step, result
            // is still empty, so the outcome is the same.
            if (DecryptionFailed)
                result += SharedGlobalStrings.Entschlüsselung + ":";

            foreach (var item in DataListPrint.Where(i => i.Type == TaskDataPrint.Types.Message))
                AddLine(SharedGlobalStrings.EmailGedruckt + ":");

            foreach (var item in DataListPrint.Where(i => i.Type == TaskDataPrint.Types.Attachment))
                AddLine(SharedGlobalStrings.AnlageGedruckt + ":");

            // A NotOverwritten save shows the NichtÜberschrieben label instead of the saved label;
            // every other status, including Error, shows the saved label.
            foreach (var item in DataListSaveEmails)
            {
                if (item.ProcessStatus == TaskData.TaskProcessStatus.NotOverwritten)
                    AddLine(SharedGlobalStrings.NichtÜberschrieben + ":");
                else
                    AddLine(SharedGlobalStrings.EmailGespeichert + ":");
            }

            foreach (var item in DataListSaveAttachments)
            {
                if (item.ProcessStatus == TaskData.TaskProcessStatus.NotOverwritten)
                    AddLine(SharedGlobalStrings.NichtÜberschrieben + ":");
                else
                    AddLine(SharedGlobalStrings.AnlageGespeichert + ":");
            }

            // Further-processing entries are split by target, email entries first and attachment
            // entries second, matching the value side.
            foreach (var item in DataListFurtherProcess.Where(t => t.Target == TaskDataFurtherProcess.FurtherProcessTargets.Email))
                AddLine(SharedGlobalStrings.EmailWeiterverarbeitet + ":");

            foreach (var item in DataListFurtherProcess.Where(t => t.Target == TaskDataFurtherProcess.FurtherProcessTargets.Attachment))
                AddLine(SharedGlobalStrings.AnlageWeiterverarbeitet + ":");

            // Replace entries with NoMatch status are skipped here and in GetStatusValuesLong
            // alike, keeping the two in step.
            foreach (var item in DataListReplaceAttachments.Where(t => t.ProcessStatus != TaskData.TaskProcessStatus.NoMatch))
                AddLine(SharedGlobalStrings.AnlageErsetzt + ":");

            foreach (var item in DataListConfirm)
                AddLine(SharedGlobalStrings.BestätigungslinkAngeklickt + ":");

            foreach (var item in DataListMove)
                AddLine(SharedGlobalStrings.EmailVerschoben + ":");

            foreach (var item in DataListCopy)
                AddLine(SharedGlobalStrings.EmailKopiert + ":");

            // Email-operation labels appear only when the combined status is Error, and then only
            // for sub-operations whose own status is Error. GetProcessStatus looks at each list
            // entry's own status and at DecryptionFailed, not at these sub-operations directly.
            if (GetProcessStatus() == TaskData.TaskProcessStatus.Error)
            {
                foreach (var item in DataListEmailOperations.Where(t => t.Target == TaskDataEmailOperations.Targets.Email))
                {
                    if (item.MarkEmailAsRead.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine(SharedGlobalStrings.AlsGelesenMarkieren + ":");
                    if (item.MarkEmailAsTask.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine(SharedGlobalStrings.AlsAufgabeMarkieren + ":");
                    if (item.AssignCategories.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine(SharedGlobalStrings.KategorienZuweisen + ":");
                    if (item.AddSubjectPrefix.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine(SharedGlobalStrings.BetreffPräfixHinzufügen + ":");
                }

                // Same four checks for operations on the copied message, using the Kopie labels.
                foreach (var item in DataListEmailOperations.Where(t => t.Target == TaskDataEmailOperations.Targets.Copy))
                {
                    if (item.MarkEmailAsRead.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine(SharedGlobalStrings.KopieAlsGelesenMarkieren + ":");
                    if (item.MarkEmailAsTask.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine(SharedGlobalStrings.KopieAlsAufgabeMarkieren + ":");
                    if (item.AssignCategories.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine(SharedGlobalStrings.KopieKategorienZuweisen + ":");
                    if (item.AddSubjectPrefix.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine(SharedGlobalStrings.KopieBetreffPräfixHinzufügen + ":");
                }
            }

            // Notify entries are grouped by Type in this fixed order: Redirect, Forward, Reply,
            // Notify.
            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Redirect))
                AddLine(SharedGlobalStrings.NachrichtUmgeleitet + ":");

            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Forward))
                AddLine(SharedGlobalStrings.NachrichtWeitergeleitet + ":");

            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Reply))
                AddLine(SharedGlobalStrings.AntwortGesendet + ":");

            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Notify))
                AddLine(SharedGlobalStrings.BenachrichtigungGesendet + ":");

            return ReplaceWhiteSpace(result);
        }

        /// <summary>
        /// limitDetails true ignores emailInfo and returns a single status word; false returns one
        /// detailed line per task entry.
        /// </summary>
        public string GetStatusValues(EmailInfo emailInfo, bool limitDetails)
        {
            if (limitDetails)
                return GetStatusValuesShort();
            else
                return GetStatusValuesLong(emailInfo);
        }

        /// <summary>
        /// Rolls all tasks into one status: any Error wins, otherwise any Success or NotOverwritten
        /// counts as Success, otherwise NoMatch, which also covers an item with no tasks. Unlike
        /// GetProcessStatus, DecryptionFailed is not checked and NotOverwritten is never reported
        /// on its own; for example statuses [NotOverwritten, NoMatch] give the Success text here
        /// but NotOverwritten from GetProcessStatus.
        /// </summary>
        private string GetStatusValuesShort()
        {
            TaskData.TaskProcessStatus status = TaskData.TaskProcessStatus.None;

            var dataList = GetTaskDataListJoined();
            if (dataList.Any(t => t.ProcessStatus == TaskData.TaskProcessStatus.Error))
                status = TaskData.TaskProcessStatus.Error;
            else if (dataList.Any(t => (t.ProcessStatus == TaskData.TaskProcessStatus.Success) ||
                                        (t.ProcessStatus == TaskData.TaskProcessStatus.NotOverwritten)))
                status = TaskData.TaskProcessStatus.Success;
            else
                status = TaskData.TaskProcessStatus.NoMatch;

            return ReplaceWhiteSpace(TaskData.GetProcessStatusText(status));
        }

        /// <summary>
        /// Builds one detail line per task entry in the same group order as GetStatusCaptionLong;
        /// each line is the entry's main text followed by its formatted error message, and failed
        /// entries are prefixed with the upper-cased Fehler string in square brackets.
        /// </summary>
        private string GetStatusValuesLong(EmailInfo emailInfo)
        {
            string result = "";

            // data must not be null; its formatted error text is appended whatever its status, and
            // only the bracketed prefix depends on Error.
            void AddLine(string text, TaskData data)
            {
                text += data.GetErrorMessageFormatted();

                if (data.ProcessStatus == TaskData.TaskProcessStatus.Error)
                    text = "[" + SharedGlobalStrings.Fehler.ToUpper() + "] " + text;

                if (string.IsNullOrEmpty(result))
                    result += text;
                else
                    result += Environment.NewLine + text;
            }


            // The decryption failure is held in no list, so a temporary TaskData with Error status
            // carries the message from emailInfo through AddLine and gets the error prefix; it is
            // not stored on the item.
            if (DecryptionFailed)
                AddLine(SharedGlobalStrings.NachrichtKonnteNichtEntschlüsseltWerden,
                    new TaskData() { ErrorMessage = emailInfo.DecryptionFailedMessage, ProcessStatus = TaskData.TaskProcessStatus.Error });

            // A message print shows the recorded attachment file name if there is one, otherwise
            // the email subject. Example: printer "P1", no file name and subject "Invoice" give
            // "P1 - Invoice".
            foreach (var item in DataListPrint.Where(t => t.Type == TaskDataPrint.Types.Message))
                AddLine(item.PrinterName + " - " + (string.IsNullOrEmpty(item.AttachmentFileName) ? emailInfo.Subject : item.AttachmentFileName), item);

            foreach (var item in DataListPrint.Where(t => t.Type == TaskDataPrint.Types.Attachment))
                AddLine(item.PrinterName + " - " + item.AttachmentFileName, item);

            foreach (var item in DataListSaveEmails)
                AddLine(item.FullPath, item);

            foreach (var item in DataListSaveAttachments)
                AddLine(item.FullPath, item);

            foreach (var item in DataListFurtherProcess.Where(t => t.Target == TaskDataFurtherProcess.FurtherProcessTargets.Email))
                AddLine(item.FullPath, item);

            foreach (var item in DataListFurtherProcess.Where(t => t.Target == TaskDataFurtherProcess.FurtherProcessTargets.Attachment))
                AddLine(item.FullPath, item);

            foreach (var item in DataListReplaceAttachments.Where(t => t.ProcessStatus != TaskData.TaskProcessStatus.NoMatch))
                AddLine(item.OriginalAttachmentName, item);

            foreach (var item in DataListConfirm)
                AddLine(item.Link, item);

            // Move and copy destinations pass through SubFolderHelper.ReplaceEntitiesWithSlashes
            // before display.
            foreach (var item in DataListMove)
                AddLine(SubFolderHelper.ReplaceEntitiesWithSlashes(item.Destination), item);

            foreach (var item in DataListCopy)
                AddLine(SubFolderHelper.ReplaceEntitiesWithSlashes(item.Destination), item);

            // Same gate as in GetStatusCaptionLong; each failed sub-operation gets a line with
            // empty main text, so it shows only the error prefix and its own formatted message.
            if (GetProcessStatus() == TaskData.TaskProcessStatus.Error)
            {
                foreach (var item in DataListEmailOperations.Where(t => t.Target == TaskDataEmailOperations.Targets.Email))
                {
                    if (item.MarkEmailAsRead.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine("", item.MarkEmailAsRead);
                    if (item.MarkEmailAsTask.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine("", item.MarkEmailAsTask);
                    if (item.AssignCategories.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine("", item.AssignCategories);
                    if (item.AddSubjectPrefix.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine("", item.AddSubjectPrefix);
                }

                foreach (var item in DataListEmailOperations.Where(t => t.Target == TaskDataEmailOperations.Targets.Copy))
                {
                    if (item.MarkEmailAsRead.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine("", item.MarkEmailAsRead);
                    if (item.MarkEmailAsTask.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine("", item.MarkEmailAsTask);
                    if (item.AssignCategories.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine("", item.AssignCategories);
                    if (item.AddSubjectPrefix.ProcessStatus == TaskData.TaskProcessStatus.Error)
                        AddLine("", item.AddSubjectPrefix);
                }
            }

            // Recipients are joined with a comma and a space; an empty recipient collection gives
            // an empty main text.
            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Redirect))
                AddLine(string.Join(", ", item.Recipients), item);

            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Forward))
                AddLine(string.Join(", ", item.Recipients), item);

            // Reply entries produce lines only for the three notification types matched below and
            // Notify entries only for the four after them, each with a fixed label; Notify lines
            // add an arrow and the recipients.
            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Reply &&
                                                      t.NotificationType == TaskDataNotify.NotificationTypes.AttachmentCountIsIncorrect))
                AddLine(SharedGlobalStrings.AnzahlDerAnhängeStimmtNichtMitVorgabeÜberein, item);

            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Reply &&
                                                      t.NotificationType == TaskDataNotify.NotificationTypes.AttachmentIsMissing))
                AddLine(SharedGlobalStrings.NachrichtEnthältKeineAnhänge, item);

            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Reply &&
                                                      t.NotificationType == TaskDataNotify.NotificationTypes.Success))
                AddLine(SharedGlobalStrings.ErfolgreicheVerarbeitung, item);

            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Notify &&
                                                      t.NotificationType == TaskDataNotify.NotificationTypes.Success))
                AddLine(SharedGlobalStrings.ErfolgreicheVerarbeitung + " --> " + string.Join(", ", item.Recipients), item);

            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Notify &&
                                                      t.NotificationType == TaskDataNotify.NotificationTypes.Error))
                AddLine(SharedGlobalStrings.Fehler + " --> " + string.Join(", ", item.Recipients), item);

            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Notify &&
                                                      t.NotificationType == TaskDataNotify.NotificationTypes.AttachmentIsMissing))
                AddLine(SharedGlobalStrings.NachrichtEnthältKeineAnhänge + " --> " + string.Join(", ", item.Recipients), item);

            foreach (var item in DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Notify &&
                                                      t.NotificationType == TaskDataNotify.NotificationTypes.NoMatch))
                AddLine(SharedGlobalStrings.KeinTreffer + " --> " + string.Join(", ", item.Recipients), item);

            return ReplaceWhiteSpace(result);
        }

        /// <summary>
        /// In Short format a text longer than 40 characters becomes its first 40 characters plus
        /// "...", so a 55-character address becomes 43 characters, while one of exactly 40 stays as
        /// is. A null text returns an empty string in both formats, because the lifted comparison
        /// with null is false.
        /// </summary>
        private static string GetTextLimited(DataFormats format, string text)
        {
            if (format == DataFormats.Short)
            {
                if (text?.Length > 40)
                {
                    return text.Substring(0, 40) + "...";
                }
            }

            return text ?? "";
        }

        /// <summary>
        /// Sender and folder are always present; the first recipient's address is the middle line
        /// only when ShowRecipient is on, giving three lines instead of two to match
        /// GetData1Caption. A missing sender or recipient yields an empty line.
        /// </summary>
        public string GetData1Values(EmailInfo emailInfo, DataFormats format = DataFormats.Short)
        {
            string result;

            // The folder path drops every pair of backslashes before truncation, so a path
            // "\\Mailbox\Inbox" shows as "Mailbox\Inbox".
            if (Options.Instance.Log.ShowRecipient)
            {
                result =
                    GetTextLimited(format, emailInfo.Sender?.Address) +
                    Environment.NewLine +
                    GetTextLimited(format, emailInfo.Recipients?.FirstOrDefault()?.Address ?? "") +
                    Environment.NewLine +
                    GetTextLimited(format, (emailInfo.OriginalEmailFolderPath ?? "").Replace("\\\\", ""));
            }
            else
            {
                result =
                    GetTextLimited(format, emailInfo.Sender?.Address) +
                    Environment.NewLine +
                    GetTextLimited(format, (emailInfo.OriginalEmailFolderPath ?? "").Replace("\\\\", ""));
            }

            return ReplaceWhiteSpace(result);
        }

        /// <summary>
        /// Attachment names ending in ".attlnk" lose that suffix, so "report.pdf.attlnk" shows as
        /// "report.pdf"; the check is case-sensitive. Names are joined with "; " and the joined
        /// text is truncated as a whole, so in Short format later attachments can be cut off;
        /// emailInfo.Attachments is enumerated directly and must not be null.
        /// </summary>
        public string GetData2Values(EmailInfo emailInfo, DataFormats format = DataFormats.Short)
        {
            IEnumerable<string> attachments = emailInfo.Attachments.Select(
                    a => a.EndsWith(".attlnk") ? a.Substring(0, a.Length - ".attlnk".Length) : a);

            return ReplaceWhiteSpace(
                GetTextLimited(format, emailInfo.Subject) +
                Environment.NewLine +
                GetTextLimited(format, String.Join("; ", attachments)));
        }

        /// <summary>
        /// Precedence is Error, then Success, then NotOverwritten, then NoMatch, and a decryption
        /// failure alone forces Error. Example: [Success, NotOverwritten] gives Success,
        /// [NotOverwritten, NoMatch] gives NotOverwritten, and no entries give NoMatch; both long
        /// status texts call this to decide whether to list failed email operations.
        /// </summary>
        public TaskData.TaskProcessStatus GetProcessStatus()
        {
            TaskData.TaskProcessStatus status = TaskData.TaskProcessStatus.None;

            var dataList = GetTaskDataListJoined();
            if (dataList.Any(t => t.ProcessStatus == TaskData.TaskProcessStatus.Error) ||
                DecryptionFailed)
                status = TaskData.TaskProcessStatus.Error;
            else if (dataList.Any(t => t.ProcessStatus == TaskData.TaskProcessStatus.Success))
                status = TaskData.TaskProcessStatus.Success;
            else if (dataList.Any(t => t.ProcessStatus == TaskData.TaskProcessStatus.NotOverwritten))
                status = TaskData.TaskProcessStatus.NotOverwritten;
            else
                status = TaskData.TaskProcessStatus.NoMatch;

            return status;
        }

        /// <summary>
        /// All on an empty sequence is true, so an item with no main tasks reports success. With
        /// the default argument [Success, NotOverwritten] returns true, while passing false makes
        /// the same list return false; any entry with another status, such as Error or NoMatch,
        /// makes it false.
        /// </summary>
        public bool GetAllMainTasksHadSuccess(bool combineSuccessAndNotOverwritten = true)
        {
            var dataList = GetMainTaskDataListJoined();
            var result = false;

            if (dataList.All(t => t.ProcessStatus == TaskData.TaskProcessStatus.Success))
            {
                result = true;
            }
            else if (combineSuccessAndNotOverwritten &&
                dataList.All(t => t.ProcessStatus == TaskData.TaskProcessStatus.Success || t.ProcessStatus == TaskData.TaskProcessStatus.NotOverwritten))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Only the five main task kinds are checked; DecryptionFailed and errors in notify, move,
        /// copy, replace or email-operation entries do not count here.
        /// </summary>
        public bool GetAnyMainTaskHadErrors()
        {
            var dataList = GetMainTaskDataListJoined();
            var result = false;

            if (dataList.Any(t => t.ProcessStatus == TaskData.TaskProcessStatus.Error))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Checks only whether entries exist, not their statuses, so an item whose only print
        /// failed is still not a no-match. Pseudo-processing entries count here although they are
        /// not main tasks, while notify, move, copy, replace and email-operation entries are
        /// ignored.
        /// </summary>
        public bool GetIsNoMatch()
        {
            return !DecryptionFailed &&
                !DataListSaveEmails.Any() &&
                !DataListSaveAttachments.Any() &&
                !DataListPrint.Any() &&
                !DataListConfirm.Any() &&
                !DataListFurtherProcess.Any() &&
                !DataListPseudoProcessing.Any();
        }

        /// <summary>
        /// Collects FullPath from every task entry that implements IGetTaskDataFullname, in
        /// GetTaskDataListJoined order; entries of other types are skipped.
        /// </summary>
        public List<string> GetStoragePaths()
        {
            return GetTaskDataListJoined()
                .Where(t => t is IGetTaskDataFullname)
                .Select(t => (t as IGetTaskDataFullname).FullPath).ToList();
        }

        /// <summary>
        /// Turns a map of original attachment name to saved path into replace-attachment entries,
        /// one per pair, in the dictionary's enumeration order; only the name and path are set.
        /// </summary>
        public static List<TaskDataReplaceAttachments> GetAsListOfTaskDataReplaceAttachments(
            Dictionary<string, string> savedAttachments)
        {
            return savedAttachments.Select(s =>
                new TaskDataReplaceAttachments()
                {
                    OriginalAttachmentName = s.Key,
                    FullPath = s.Value
                }).ToList();
        }
    }
}
