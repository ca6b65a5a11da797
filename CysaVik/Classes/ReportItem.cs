/*
 * Builds one summary row per processing record of an email. ReadFrom copies the email header
 * fields, then fills one text property per kind of action by walking the matching task-data list
 * of the processing record. Most of those properties are built through AddLine as a list with one
 * line per task entry. Each line holds the entry's status text, a detail such as a path, a printer
 * or recipients, and any formatted error. CopyToClipboard later pairs the properties with labels
 * and puts the non-empty ones on the clipboard. ReadFrom must run first, because the getters read
 * the record it stores and CopyToClipboard reads EmailInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Office = Microsoft.Office.Interop.Outlook;
using Redemption;

namespace CysaVik.Classes
{
    /// <summary>
    /// The string properties stay null until ReadFrom runs. After that, an empty string means the
    /// processing record had no entries of that kind.
    /// </summary>
    public class ReportItem
    {
        public EmailInfo EmailInfo { get; set; }
        public DateTime ProcessedDate { get; set; }
        public string ProfileName { get; set; }
        public string ProcessingType { get; set; }

        /// <summary>
        /// Each of the following strings holds one line per matching task entry, with lines
        /// separated by "\n". A string is empty when there are no such entries, and CopyToClipboard
        /// leaves empty strings out.
        /// </summary>
        public string StoredAttachments { get; set; }
        public string PrintedAttachments { get; set; }
        public string ReplacedAttachments { get; set; }
        public string StoredEmails { get; set; }
        public string PrintedEmails { get; set; }
        public string ClickedLinks { get; set; }
        public string RedirectedEmails { get; set; }
        public string ForwardedEmails { get; set; }
        public string AutoRepliedEmailsMissingAttachment { get; set; }
        public string AutoRepliedEmailsSuccessfulProcessing { get; set; }
        public string FurtherProcessedEmails { get; set; }
        public string FurtherProcessedAttachments { get; set; }
        public string Notifications { get; set; }
        public string FailedDecryption { get; set; }
        public string MovedEmails { get; set; }
        public string CopiedEmails { get; set; }

        /// <summary>
        /// ReadFrom sets these fields and the getters read _processedItem. A getter called before
        /// ReadFrom dereferences a null record and throws a NullReferenceException.
        /// </summary>
        ProcessedItem _processedItem;
        TaskData.TaskProcessStatus _processStatus;

        /// <summary>
        /// Puts the optional details in front of the task detail, separated by " - ". For example,
        /// (true, "invoice.pdf", "Printer A") gives "Printer A - invoice.pdf". With false, only the
        /// task detail is returned.
        /// </summary>
        private string GetWithOptionalDetails(bool withOptionalDetails, string taskDetails, string optionalDetails)
        {
            if (!withOptionalDetails) {
                return taskDetails;
            }
            return optionalDetails + " - " + taskDetails;
        }

        /// <summary>
        /// Fills this instance from one processing record and returns itself, so a caller can
        /// create and populate a row in one expression. Each text property is computed once here,
        /// so it is a snapshot of the record at the time of the call.
        /// </summary>
        public ReportItem ReadFrom(EmailInfo emailInfo, ProcessedItem processedItem, TaskData.TaskProcessStatus processStatus)
        {
            EmailInfo = emailInfo;
            _processedItem = processedItem;
            _processStatus = processStatus;

            // Only the Regular process type maps to SharedGlobalStrings.Regulär; every other
            // process type gets SharedGlobalStrings.Nachgeholt.
            ProcessingType = (_processedItem.ProcessType == ProcessedItem.ItemProcessType.Regular) ? SharedGlobalStrings.Regulär : SharedGlobalStrings.Nachgeholt;
            ProcessedDate = processedItem.ProcessedDate;
            ProfileName = processedItem.ProfileName;

            // The order of these assignments does not matter. Each getter reads only
            // _processedItem and EmailInfo, both set above, and never another report property.
            StoredAttachments = GetStoredAttachments();
            PrintedAttachments = GetPrintedAttachments();
            ReplacedAttachments = GetReplacedAttachments();
            StoredEmails = GetStoredEmails();
            PrintedEmails = GetPrintedEmails();
            ClickedLinks = GetClickedLinks();
            RedirectedEmails = GetRedirectedEmails();
            ForwardedEmails = GetForwardedEmails();
            AutoRepliedEmailsMissingAttachment = GetAutoRepliedEmailsMissingAttachment();
            AutoRepliedEmailsSuccessfulProcessing = GetAutoRepliedEmailsSuccessfulProcessing();
            FurtherProcessedEmails = GetFurtherProcessedEmails();
            FurtherProcessedAttachments = GetFurtherProcessedAttachments();
            Notifications = GetNotifications();
            FailedDecryption = GetFailedDecryption();
            MovedEmails = GetMovedEmails();
            CopiedEmails = GetCopiedEmails();

            return this;
        }

        /// <summary>
        /// Appends one line for a task entry to data, which is passed by ref so each getter can
        /// accumulate into its own local string. The "\n" separator goes in only when data already
        /// has text, so there is no leading or trailing break. For example, two entries with
        /// details "a.pdf" and "b.pdf" give "&lt;status1&gt; - a.pdf&lt;error1&gt;\n&lt;status2&gt;
        /// - b.pdf&lt;error2&gt;", where the status and error text come from each task entry.
        /// </summary>
        private void AddLine(ref string data, TaskData taskData, string taskDetails)
        {
            if (!string.IsNullOrEmpty(data)) {
                data += "\n";
            }
            data += taskData.GetProcessStatusText() + " - " + taskDetails + taskData.GetErrorMessageFormatted();
        }

        /// <summary>
        /// Lists the target path of each attachment-saving task. This getter is public, unlike the
        /// others, but it still needs ReadFrom to have run.
        /// </summary>
        public string GetStoredAttachments()
        {
            var data = "";
            foreach (var taskData in _processedItem.DataListSaveAttachments) {
                AddLine(ref data, taskData, taskData.FullPath);
            }
            return data;
        }

        private string GetPrintedAttachments()
        {
            var data = "";
            // The shared print list holds both attachment jobs and message jobs. Only attachment
            // jobs are taken here; message jobs go to GetPrintedEmails.
            foreach (var taskData in _processedItem.DataListPrint.Where(t => t.Type == TaskDataPrint.Types.Attachment)) {
                // Each line shows the printer name in front of the attachment file name.
                AddLine(ref data, taskData, GetWithOptionalDetails(true, taskData.AttachmentFileName, taskData.PrinterName));
            }
            return data;
        }

        private string GetReplacedAttachments()
        {
            var data = "";
            foreach (var taskData in _processedItem.DataListReplaceAttachments) {
                AddLine(ref data, taskData, taskData.OriginalAttachmentName);
            }
            return data;
        }

        private string GetStoredEmails()
        {
            var data = "";
            foreach (var taskData in _processedItem.DataListSaveEmails) {
                AddLine(ref data, taskData, taskData.FullPath);
            }
            return data;
        }

        private string GetPrintedEmails()
        {
            var data = "";
            foreach (var taskData in _processedItem.DataListPrint.Where(t => t.Type == TaskDataPrint.Types.Message)) {
                // A message print job has no file name of its own, so the email subject is used as
                // the detail, after the printer name.
                AddLine(ref data, taskData, GetWithOptionalDetails(true, EmailInfo.Subject, taskData.PrinterName));
            }
            return data;
        }

        private string GetClickedLinks()
        {
            var data = "";
            foreach (var taskData in _processedItem.DataListConfirm) {
                AddLine(ref data, taskData, taskData.Link);
            }
            return data;
        }

        private string GetRedirectedEmails()
        {
            var data = "";
            // The notify list is split by Type across several getters: Redirect here, then
            // Forward, Reply and Notify below. Since each entry has one type, it lands in at most
            // one of them. Recipients are joined with ", ".
            foreach (var taskData in _processedItem.DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Redirect)) {
                AddLine(ref data, taskData, string.Join(", ", taskData.Recipients));
            }
            return data;
        }

        private string GetForwardedEmails()
        {
            var data = "";
            foreach (var taskData in _processedItem.DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Forward)) {
                AddLine(ref data, taskData, string.Join(", ", taskData.Recipients));
            }
            return data;
        }

        private string GetAutoRepliedEmailsMissingAttachment()
        {
            var data = "";
            // Reply entries are split further by NotificationType. A reply whose notification type
            // is neither AttachmentIsMissing nor Success appears in neither of the two reply
            // lists.
            foreach (var taskData in _processedItem.DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Reply && t.NotificationType == TaskDataNotify.NotificationTypes.AttachmentIsMissing)) {
                AddLine(ref data, taskData, string.Join(", ", taskData.Recipients));
            }
            return data;
        }

        private string GetAutoRepliedEmailsSuccessfulProcessing()
        {
            var data = "";
            foreach (var taskData in _processedItem.DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Reply && t.NotificationType == TaskDataNotify.NotificationTypes.Success)) {
                AddLine(ref data, taskData, string.Join(", ", taskData.Recipients));
            }
            return data;
        }

        private string GetFurtherProcessedEmails()
        {
            var data = "";
            // Further-process entries are split by Target. Email targets are listed here and
            // Attachment targets in GetFurtherProcessedAttachments.
            foreach (var taskData in _processedItem.DataListFurtherProcess.Where(t => t.Target == TaskDataFurtherProcess.FurtherProcessTargets.Email)) {
                AddLine(ref data, taskData, taskData.FullPath);
            }
            return data;
        }

        private string GetFurtherProcessedAttachments()
        {
            var data = "";
            foreach (var taskData in _processedItem.DataListFurtherProcess.Where(t => t.Target == TaskDataFurtherProcess.FurtherProcessTargets.Attachment)) {
                AddLine(ref data, taskData, taskData.FullPath);
            }
            return data;
        }

        private string GetNotifications()
        {
            var data = "";
            foreach (var taskData in _processedItem.DataListNotify.Where(t => t.Type == TaskDataNotify.Types.Notify)) {
                // Each line shows the notification description, then the recipients joined with ",
                // ".
                AddLine(ref data, taskData, GetWithOptionalDetails(true, string.Join(", ", taskData.Recipients), taskData.GetNotificationDescription()));
            }
            return data;
        }

        private string GetFailedDecryption()
        {
            string data = "";
            // Unlike the other getters, this one builds at most one line, from EmailInfo rather
            // than the processing record, and with no task status. The result stays empty unless
            // decryption failed, and otherwise reads "[<error label>] - <subject> (<failure
            // message>)".
            if (EmailInfo.DecryptionFailed) {
                data = "[" + SharedGlobalStrings.Fehler + "] - " + EmailInfo.Subject + " (" + EmailInfo.DecryptionFailedMessage + ")";
            }
            return data;
        }

        private string GetCopiedEmails()
        {
            var data = "";
            // Each copy entry, like each move entry below, contributes only its destination as the
            // detail.
            foreach (var taskData in _processedItem.DataListCopy) {
                AddLine(ref data, taskData, taskData.Destination);
            }
            return data;
        }

        private string GetMovedEmails()
        {
            var data = "";
            foreach (var taskData in _processedItem.DataListMove) {
                AddLine(ref data, taskData, taskData.Destination);
            }
            return data;
        }

        /// <summary>
        /// Builds a plain-text block of label and value pairs and places it on the Windows
        /// clipboard. As usual for Windows Forms clipboard calls, this must run on an STA thread.
        /// It reads EmailInfo.Sender and EmailInfo.Recipients, so those must be set.
        /// </summary>
        public void CopyToClipboard()
        {
            string GetMultilineString(IEnumerable<string> list)
            {
                return string.Join(Environment.NewLine, list);
            }

            // labels and values are parallel arrays matched by index, and this order is the order
            // of the copied report. An entry added, removed or moved in one array must be mirrored
            // in the other, or values print under the wrong label. values must also be at least as
            // long as labels, because the loop below runs over labels.Length.
            var labels = new string[] {
                SharedGlobalStrings.Profil,
                SharedGlobalStrings.Verarbeitungstyp,
                SharedGlobalStrings.Verarbeitet,
                SharedGlobalStrings.Empfangen,
                SharedGlobalStrings.Absendername,
                SharedGlobalStrings.Absenderadresse,
                SharedGlobalStrings.Betreff,
                SharedGlobalStrings.Empfängername,
                SharedGlobalStrings.Empfängeradresse,
                SharedGlobalStrings.Anhänge,
                SharedGlobalStrings.GespeicherteAnhänge,
                SharedGlobalStrings.GedruckteAnhänge,
                SharedGlobalStrings.ErsetzteAnhänge,
                SharedGlobalStrings.WeiterverarbeiteteAnhänge,
                SharedGlobalStrings.GespeicherteNachrichten,
                SharedGlobalStrings.GedruckteNachrichten,
                SharedGlobalStrings.AngeklickteLinks,
                SharedGlobalStrings.WeiterverarbeiteteNachrichten,
                SharedGlobalStrings.UmgeleiteteNachrichten,
                SharedGlobalStrings.WeitergeleiteteNachrichten,
                SharedGlobalStrings.VerschobeneNachrichten,
                SharedGlobalStrings.ErstellteKopien,
                SharedGlobalStrings.AutomatischeAntwortErfolgreicheVerarbeitung,
                SharedGlobalStrings.AutomatischeAntwortFehlendeAnhänge,
                SharedGlobalStrings.Benachrichtigungen,
                SharedGlobalStrings.FehlgeschlageneEntschlüsselungen
            };

            var values = new string[] 
            {
                ProfileName,
                ProcessingType,
                ProcessedDate.ToString(),
                EmailInfo.ReceivedDate.ToString(),
                EmailInfo.Sender.Name,
                EmailInfo.Sender.Address,
                EmailInfo.Subject,
                GetMultilineString(EmailInfo.Recipients.Select(r => r.Name)),
                GetMultilineString(EmailInfo.Recipients.Select(r => r.Address)),
                GetMultilineString(EmailInfo.Attachments),
                StoredAttachments,
                PrintedAttachments,
                ReplacedAttachments,
                FurtherProcessedAttachments,
                StoredEmails,
                PrintedEmails,
                ClickedLinks,
                FurtherProcessedEmails,
                RedirectedEmails,
                ForwardedEmails,
                MovedEmails,
                CopiedEmails,
                AutoRepliedEmailsSuccessfulProcessing,
                AutoRepliedEmailsMissingAttachment,
                Notifications,
                FailedDecryption
            };

            // Null or empty values are skipped together with their label. Each kept pair becomes
            // "<label>:", then the value on the next line, then a blank line. Line breaks here use
            // Environment.NewLine, while task lines inside a value keep their "\n" separators.
            var complete = "";
            for (int i = 0; i < labels.Length; i++) {
                if (!string.IsNullOrEmpty(values[i])) {
                    complete = complete + labels[i] + ":" + Environment.NewLine + values[i] + Environment.NewLine + Environment.NewLine;
                }
            }
            
            Clipboard.SetText(complete);
        }
    }
}
