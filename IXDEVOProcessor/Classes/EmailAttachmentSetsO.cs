using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CysaVik;
using CysaVik.Classes;
using Microsoft.Office.Interop.Outlook;

namespace IXDEVOProcessor.Classes
{
    /// <summary>
    /// Outlook twin of EmailAttachmentSetsRDO: the mail and every message embedded in it (at any
    /// depth), each with its visible attachments. Outlook gives no embedded item directly, so each
    /// one is saved to a temp file and opened from there.
    /// </summary>
    public class EmailAttachmentSetsO : IXDEVOProcessor.Interfaces.IGetCommonFolderPath
    {
        private Application _outlookApplication;
        private DateTime _processedDate;

        public List<EmailAttachmentSetO> Items { get; set; } = new List<EmailAttachmentSetO>();

        public EmailAttachmentSetsO(MailItem email, string emailFolderPath, Application outlookApplication, DateTime processedDate)
        {
            _outlookApplication = outlookApplication;
            _processedDate = processedDate;
            try
            {
                ReadFromEmail(email, false);
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
            }
        }

        private void ReadFromEmail(MailItem email, bool emailIsEmbedded)
        {
            try
            {
                EmailAttachmentSetO emailAttachmentSet = new EmailAttachmentSetO() { Email = email, EmailIsEmbedded = emailIsEmbedded };
                Items.Add(emailAttachmentSet);

                Attachments attachments = email.Attachments;
                if (attachments == null) return;
                // Outlook attachment collections are indexed from 1 to Count inclusive.
                for (int index = 1; index <= attachments.Count; index++)
                {
                    Attachment attachment = attachments[index];
                    if (attachment == null) continue;
                    if (attachment.Type == OlAttachmentType.olEmbeddeditem)
                    {
                        MailItem embeddedEmail = GetEmbeddedEmail(attachment);
                        if (embeddedEmail != null)
                        {
                            ReadFromEmail(embeddedEmail, true);
                            // As with Redemption, an embedded message is an attachment of its
                            // parent set as well as a set of its own.
                            emailAttachmentSet.Attachments.Add(attachment);
                        }
                    }
                    else if (!GetIsHidden(attachment) && attachment.FileName != "smime.p7s")
                    {
                        emailAttachmentSet.Attachments.Add(attachment);
                    }
                }
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
            }
        }

        /// <summary>
        /// Opens the embedded message from a temp copy, which is deleted again; null if it cannot
        /// be opened as a mail.
        /// </summary>
        private MailItem GetEmbeddedEmail(Attachment attachment)
        {
            string path = AppData.GetTempFileName() + ".msg";
            try
            {
                OutlookHelper.Collect(); // helps get rid of locked embedded emails
                attachment.SaveAsFile(path);
                return _outlookApplication.CreateItemFromTemplate(path) as MailItem;
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                return null;
            }
            finally
            {
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>Hidden attachments (inline images) are left out, as Redemption's Hidden does.</summary>
        private static bool GetIsHidden(Attachment attachment)
        {
            try
            {
                return Convert.ToBoolean(attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x7FFE000B"));
            }
            catch
            {
                return false;
            }
        }

        public string GetCommonFolderPath(Profile profile, StorageManager storageManager, EmailInfo topLevelEmailInfo,
            Dictionary<string, List<byte[]>> attachmentContentByName, out string errorMessage)
        {
            errorMessage = "";
            foreach (EmailAttachmentSetO emailAttachmentSetO in Items)
            {
                // Only the first set, the top-level message, reuses the caller's EmailInfo.
                EmailInfo emailInfo = emailAttachmentSetO == Items.First() ? topLevelEmailInfo : new EmailInfo(emailAttachmentSetO.Email,
                    emailAttachmentSetO.Attachments, topLevelEmailInfo.OriginalEmailFolderPath, -1, false);

                if (profile.Filter.IsValidMail(emailInfo))
                {
                    foreach (Attachment attachment in emailAttachmentSetO.Attachments)
                    {
                        // The first attachment that passes both filters decides the result.
                        if (profile.Filter.IsValidAttachment(emailAttachmentSetO.Email, attachment, profile.EmbeddedMessageHandling, false))
                        {
                            TaskObjects taskObjects = new TaskObjects()
                            {
                                OutlookApplication = _outlookApplication, Profile = profile, EMail = emailAttachmentSetO.Email, Attachment = attachment,
                                EmailInfo = emailInfo, ProcessedDate = _processedDate, AttachmentContentByName = attachmentContentByName
                            };
                            string storagePath = storageManager.GetStoragePathCombinedO(taskObjects, out errorMessage);
                            return !String.IsNullOrEmpty(storagePath) && String.IsNullOrEmpty(errorMessage) ? new DirectoryInfo(storagePath).Parent.FullName : "";
                        }
                    }
                }
            }
            // Empty when no mail or attachment passes the filters.
            return "";
        }
    }
}
