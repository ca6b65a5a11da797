/*
 * Holds a profile's notification switches, its recipient list for each result and a sound, and
 * turns a processing result into a status mail. The instance SendMail picks the recipient list for
 * the result type through GetRecipients and passes it to the static SendMail. That method splits
 * the list, builds subject and body from the processed item's task data, sends over SMTP or
 * through Outlook depending on the global notification options, and appends a Notify task data
 * with the outcome to the item. ExecutePlaySound works independently of mail sending, and
 * AddValuesForCSVExport writes only the settings that differ from a fresh instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Mail;
using CysaVik.Classes.CSV;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace CysaVik.Classes
{
    /// <summary>
    /// The profile's notification settings: who is told about which processing result, and the
    /// sound played when the profile processes a new e-mail.
    /// </summary>
    public class Notification : IAddValuesForCSVExport
    {
        /// <summary>
        /// These switches are not read by the sending methods here; SendMail acts only on the
        /// recipient list it is given.
        /// </summary>
        public bool NotifyOnSuccess { get; set; }
        public bool NotifyOnError { get; set; }
        public bool NotifyOnNoMatch { get; set; }
        public bool NotifyOnMissingAttachments { get; set; }
        /// <summary>
        /// Recipient lists are separated by "," or ";".
        /// </summary>
        public string RecipientsOnSuccess { get; set; } = "";
        public string RecipientsOnError { get; set; } = "";
        public string RecipientsOnNoMatch { get; set; } = "";
        public string RecipientsOnMissingAttachments { get; set; } = "";
        public bool PlaySound { get; set; }
        public string SoundFilename { get; set; } = "";

        /// <summary>
        /// Plays the sound file without waiting for it; a missing or unplayable file is only logged.
        /// </summary>
        public void ExecutePlaySound()
        {
            // A file name that is empty or only whitespace is treated like a disabled sound, so no
            // SoundPlayer is created for it.
            if (!PlaySound || string.IsNullOrWhiteSpace(SoundFilename))
                return;
            try
            {
                // Play loads the file before it returns, so a missing or invalid wave file throws
                // here, while playback itself continues without blocking.
                new SoundPlayer(SoundFilename).Play();
            }
            catch (Exception ex)
            {
                // The file name is logged with the exception so the log shows which sound failed;
                // nothing is rethrown, so processing goes on.
                ErrorLog.Instance.Add(new ErrorLogItem(ex, SoundFilename));
            }
        }

        /// <summary>
        /// Sends the notification of the given type to this profile's recipients for that type.
        /// </summary>
        public void SendMail(ProcessedItem processedItem, Outlook.Application outlookApplication, TaskDataNotify.NotificationTypes notificationType)
        {
            // A type that GetRecipients does not map yields "", and the static overload then
            // returns without sending or recording anything.
            SendMail(processedItem, outlookApplication, notificationType, GetRecipients(notificationType));
        }

        /// <summary>
        /// Sends a notification mail about the processed item, over SMTP when the options name a
        /// custom account, otherwise through Outlook, and records it on the item as a Notify task
        /// data. Errors are logged and kept on that task data; nothing is sent without recipients.
        /// </summary>
        public static void SendMail(ProcessedItem processedItem, Outlook.Application outlookApplication, TaskDataNotify.NotificationTypes notificationType, string recipients)
        {
            // Both separators are accepted, blank entries are dropped and each name is trimmed,
            // e.g. " a , ;b;" gives ["a", "b"]; the " " between the separators survives the split
            // but is removed after trimming.
            var recipientList = (recipients ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).Where(r => r != "").ToList();
            // With no recipients there is no mail and no task data on the item.
            if (!recipientList.Any())
                return;

            // Built before the send so it can record either outcome; ProfileName falls back to
            // empty text when the item has none.
            var taskData = new TaskDataNotify
            {
                Type = TaskDataNotify.Types.Notify,
                NotificationType = notificationType,
                Recipients = recipientList,
                ProfileId = processedItem.ProfileId,
                ProfileName = processedItem.ProfileName ?? ""
            };

            var description = TaskDataNotify.GetNotificationDescription(notificationType);
            // The subject prefix lets the processor recognize and skip its own status mails.
            var subject = SharedGlobalStrings.IXDEVOStatus + ": " + description + " - " + processedItem.ProfileName;
            var lines = new List<string>
            {
                SharedGlobalStrings.Profil + ": " + processedItem.ProfileName,
                SharedGlobalStrings.Status + ": " + description
            };
            // Each of the item's task data entries that carries an error message adds one line, so
            // an item with two failed tasks gets two error lines after the profile and status
            // lines.
            lines.AddRange(processedItem.GetTaskDataListJoined().Where(t => !string.IsNullOrEmpty(t.ErrorMessage)).Select(t => SharedGlobalStrings.Fehler + ": " + t.ErrorMessage));
            var body = string.Join(Environment.NewLine, lines);

            try
            {
                // The transport is chosen from the global options, not per profile.
                if (CysaVik.Options.Instance.Notifications.AccountType == Options.OptionsNotifications.AccountTypes.Custom)
                {
                    // MailMessage takes a comma-separated To list while Outlook's To below uses
                    // semicolons, hence the two joins; the message and the client are both
                    // disposed after the send.
                    using (var message = new MailMessage(CysaVik.Options.Instance.Notifications.UserName, string.Join(",", recipientList), subject, body))
                    using (var smtpClient = CysaVik.Options.Instance.Notifications.GetSmtpClientFromOptionsNotifications())
                    {
                        smtpClient.Send(message);
                    }
                }
                else
                {
                    // A null Outlook application fails here and ends up in the catch like any
                    // other send error.
                    var mail = (Outlook.MailItem)outlookApplication.CreateItem(Outlook.OlItemType.olMailItem);
                    mail.To = string.Join(";", recipientList);
                    mail.Subject = subject;
                    mail.Body = body;
                    mail.Send();
                }
                // Success only means the send call returned without throwing.
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
            }
            catch (Exception ex)
            {
                // The exception text is kept on the task data so the item's own history shows why
                // the notification failed.
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            // Recorded after both success and failure, once the outcome is known.
            processedItem.AddTaskData(taskData);
        }

        private string GetRecipients(TaskDataNotify.NotificationTypes notificationType)
        {
            switch (notificationType)
            {
                case TaskDataNotify.NotificationTypes.Success:
                    return RecipientsOnSuccess;
                case TaskDataNotify.NotificationTypes.Error:
                    return RecipientsOnError;
                case TaskDataNotify.NotificationTypes.NoMatch:
                    return RecipientsOnNoMatch;
                case TaskDataNotify.NotificationTypes.AttachmentIsMissing:
                    return RecipientsOnMissingAttachments;
                default:
                    return "";
            }
        }

        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues)
        {
            // Every default is false or empty, so only enabled switches and non-empty texts are
            // written; e.g. NotifyOnError set with RecipientsOnError left empty adds exactly one
            // column.
            var defaults = new Notification();
            if (!NotifyOnSuccess.Equals(defaults.NotifyOnSuccess))
                dictValues.Add(ColumnInfo.ProfileProperties.NotificationNotifyOnSuccess, Importer.GetBoolAsString(NotifyOnSuccess));
            if (!NotifyOnError.Equals(defaults.NotifyOnError))
                dictValues.Add(ColumnInfo.ProfileProperties.NotificationNotifyOnError, Importer.GetBoolAsString(NotifyOnError));
            if (!NotifyOnNoMatch.Equals(defaults.NotifyOnNoMatch))
                dictValues.Add(ColumnInfo.ProfileProperties.NotificationNotifyOnNoMatch, Importer.GetBoolAsString(NotifyOnNoMatch));
            if (!NotifyOnMissingAttachments.Equals(defaults.NotifyOnMissingAttachments))
                dictValues.Add(ColumnInfo.ProfileProperties.NotificationNotifyOnMissingAttachments, Importer.GetBoolAsString(NotifyOnMissingAttachments));
            if (!string.Equals(RecipientsOnSuccess, defaults.RecipientsOnSuccess))
                dictValues.Add(ColumnInfo.ProfileProperties.NotificationRecipientsOnSuccess, RecipientsOnSuccess);
            if (!string.Equals(RecipientsOnError, defaults.RecipientsOnError))
                dictValues.Add(ColumnInfo.ProfileProperties.NotificationRecipientsOnError, RecipientsOnError);
            if (!string.Equals(RecipientsOnNoMatch, defaults.RecipientsOnNoMatch))
                dictValues.Add(ColumnInfo.ProfileProperties.NotificationRecipientsOnNoMatch, RecipientsOnNoMatch);
            if (!string.Equals(RecipientsOnMissingAttachments, defaults.RecipientsOnMissingAttachments))
                dictValues.Add(ColumnInfo.ProfileProperties.NotificationRecipientsOnMissingAttachments, RecipientsOnMissingAttachments);
            if (!PlaySound.Equals(defaults.PlaySound))
                dictValues.Add(ColumnInfo.ProfileProperties.NotificationPlaySound, Importer.GetBoolAsString(PlaySound));
            if (!string.Equals(SoundFilename, defaults.SoundFilename))
                dictValues.Add(ColumnInfo.ProfileProperties.NotificationSoundFilename, SoundFilename);
        }
    }
}
