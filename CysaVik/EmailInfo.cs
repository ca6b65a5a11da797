/*
 * Builds a snapshot of one mail message from either an Outlook interop MailItem or a Redemption
 * RDOMail. It copies identifiers, sender and recipients, a plain-text body, the received date,
 * parent folder names and attachment file names. Each constructor runs inside a try block that
 * logs to ErrorLog instead of throwing, so a failure can leave a partly filled object. Properties
 * marked JsonIgnore are left out of JSON and come back as defaults after reload. One static
 * RichTextBox is shared by every instance to turn RTF bodies into text.
 */
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using Redemption;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Exception = System.Exception;

namespace CysaVik
{
    public class EmailInfo
    {
        /// <summary>
        /// Stays -1 for objects made with the parameterless constructor, including legacy copies;
        /// only the mail constructors assign it.
        /// </summary>
        public int Id { get; set; } = -1;
        public bool IsLegacyMessage { get; set; } = false;
        public bool DecryptionFailed { get; set; } = false;
        public AdressInfo Sender { get; set; } = new AdressInfo();
        public List<AdressInfo> Recipients { get; set; } = new List<AdressInfo>();
        public string Subject { get; set; } = "";
        public string EmailId { get; set; } = "";
        public string MessageId { get; set; } = "";
        /// <summary>
        /// This and the other JsonIgnore members are not serialized, so a deserialized instance has
        /// an empty Body, MessageHeader and SenderEmailType and false flags.
        /// </summary>
        [JsonIgnore()] public bool HasHighImportance { get; set; }
        [JsonIgnore()] public string MessageHeader { get; set; } = "";
        public string OriginalEmailFolderPath { get; set; } = "";
        public string CurrentEmailFolderPath { get; set; } = "";
        [JsonIgnore()] public string Body { get; set; } = "";
        [JsonIgnore()] public string SenderEmailType { get; set; } = "";
        [JsonIgnore()] public bool EmailHasBeenRead { get; set; }
        public DateTime ReceivedDate { get; set; } = DateTime.MinValue;
        public string DecryptionFailedMessage { get; set; } = "";
        public List<string> Attachments { get; set; } = new List<string>();
        public List<ProcessedItem> ProcessedItems { get; set; } = new List<ProcessedItem>();
        /// <summary>
        /// Key 1 is the nearest parent folder and keys rise by one per level outward; the RDO
        /// reader may end the map with a full store path instead of a plain name.
        /// </summary>
        [JsonIgnore()] public Dictionary<int, string> ParentFolders = new Dictionary<int, string>();
        /// <summary>
        /// Created on first use by GetRichTextBox and reused by every instance; each RTF conversion
        /// overwrites its previous content.
        /// </summary>
        private static RichTextBox _richTextBox;

        public class AdressInfo
        {
            private string _name = "";
            /// <summary>
            /// Both accessors map null to "", so Name and Address never return null.
            /// </summary>
            public string Name { get => _name ?? ""; set => _name = value ?? ""; }
            private string address = "";
            public string Address { get => address ?? ""; set => address = value ?? ""; }
            public string GetDomain()
            {
                if (!string.IsNullOrEmpty(Address) && Address.Contains("@")) return Address.Substring(Address.IndexOf('@') + 1);
                return "";
            }
        }

        public EmailInfo() { }

        /// <summary>
        /// When cachedAttachments is non-null, only their file names are recorded and the mail's
        /// own attachments are not inspected; readAttachmentInfo false leaves Attachments empty.
        /// </summary>
        public EmailInfo(MailItem email, IEnumerable<Attachment> cachedAttachments, string emailFolderPath, int id, bool readAttachmentInfo = true)
        {
            try
            {
                Id = id;
                OriginalEmailFolderPath = emailFolderPath;
                CurrentEmailFolderPath = emailFolderPath;

                EmailId = email.EntryID;
                HasHighImportance = email.Importance == OlImportance.olImportanceHigh;

                MessageHeader = MailWrapper.GetOutlookMailHeader(email) ?? "";
                MessageId = MailWrapper.GetOutlookMessageId(email) ?? "";
                Sender.Name = email.SenderName ?? "";
                Sender.Address = MailWrapper.GetSenderSMTPAddress(email);
                // Recipients are read in their own try block, so a failure here is logged and the
                // subject, body and later fields are still read.
                try
                {
                    var recipients = email.Recipients;
                    if (recipients != null && recipients.Count > 0)
                    {
                        // Outlook collections are 1-based, hence the loop from 1 to Count
                        // inclusive.
                        for (int i = 1; i <= recipients.Count; i++)
                        {
                            Recipient recipient = recipients[i];
                            if (recipient != null)
                            {
                                string recipientName = recipients[i].Name;
                                if (string.IsNullOrEmpty(recipientName) || recipientName.Contains("@"))
                                {
                                    string receivedByName = email.ReceivedByName;
                                    if (!string.IsNullOrEmpty(receivedByName) && !receivedByName.Contains("@")) recipientName = receivedByName;
                                }
                                Recipients.Add(new AdressInfo() { Name = recipientName ?? "", Address = MailWrapper.GetRecipientSMTPAddress(recipient) });
                            }
                        }
                    }
                }
                catch (Exception e) { ErrorLog.Instance.Add(new ErrorLogItem(e, "")); }
                Subject = email.Subject ?? "";

                // Body falls back in order: plain Body, then HTMLBody with tags stripped, then
                // RTFBody rendered through the shared RichTextBox; each later step runs only while
                // the text so far is whitespace.
                Body = email.Body;
                try
                {
                    if (string.IsNullOrWhiteSpace(Body) && !string.IsNullOrWhiteSpace(email.HTMLBody)) Body = StripHTML(email.HTMLBody);
                    if (string.IsNullOrWhiteSpace(Body) && !string.IsNullOrWhiteSpace(email.RTFBody))
                    {
                        GetRichTextBox().Rtf = email.RTFBody;
                        Body = GetRichTextBox().Text;
                    }
                }
                catch (Exception e) { ErrorLog.Instance.Add(new ErrorLogItem(e, "")); }
                // A whitespace-only or null result is stored as "".
                if (string.IsNullOrWhiteSpace(Body)) Body = "";

                SenderEmailType = email.SenderEmailType ?? "";
                EmailHasBeenRead = !(email.UnRead);
                ReceivedDate = MailWrapper.GetReceivedTime(email, false);
                ReadParentFolders(email);
                if (readAttachmentInfo)
                {
                    if (cachedAttachments != null)
                    {
                        foreach (Attachment attachment in cachedAttachments) Attachments.Add(attachment.FileName);
                    }
                    else
                    {
                        Attachments email_attachments = email.Attachments;
                        if (email_attachments != null)
                        {
                            for (int j = 1; j <= email_attachments.Count; j++)
                            {
                                Attachment attachment = email_attachments[j];
                                if (attachment != null)
                                {
                                    // Only by-value and embedded-item attachments are considered;
                                    // every other attachment type is skipped.
                                    if ((attachment.Type == OlAttachmentType.olByValue || attachment.Type == OlAttachmentType.olEmbeddeditem))
                                    {
                                        int attachmentSize = attachment.Size;
                                        // When Size reports 0, the length of the value read
                                        // through PropertyAccessor is used instead; if that read
                                        // fails, the error is logged and the size stays 0, so the
                                        // attachment is skipped.
                                        if (attachmentSize == 0)
                                        {
                                            try
                                            {
                                                var attachmentData = attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x37010102");
                                                if (attachmentData != null) attachmentSize = attachmentData.Length;
                                            }
                                            catch(Exception e) { ErrorLog.Instance.Add(new ErrorLogItem(e, "")); }
                                        }
                                        if (attachmentSize > 0)
                                        {
                                            string attachmentCid = "";
                                            object cidProperty = attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001E");
                                            // A failing ToString leaves attachmentCid as "".
                                            try { attachmentCid = cidProperty?.ToString(); } catch { }
                                            // An attachment whose content id is referenced as
                                            // "cid:<id>" in the HTML body is treated as inline and
                                            // left out; one with no id, or an unreferenced id, is
                                            // listed.
                                            if (string.IsNullOrWhiteSpace(attachmentCid) || !email.HTMLBody.Contains("cid:" + attachmentCid))
                                            {
                                                Attachments.Add(attachment.FileName);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) { ErrorLog.Instance.Add(new ErrorLogItem(e, "")); }
        }

        /// <summary>
        /// Mirrors the MailItem constructor, but encrypted messages are decrypted before the body,
        /// header, sender type and attachments are read. Attachments are filtered only by the
        /// Hidden flag, not by type, size or content id.
        /// </summary>
        public EmailInfo(RDOMail email, IEnumerable<RDOAttachment> cachedAttachments, string emailFolderPath, int id, bool readAttachmentInfo = true)
        {
            try
            {
                Id = id;
                OriginalEmailFolderPath = emailFolderPath;
                CurrentEmailFolderPath = emailFolderPath;

                EmailId = email.EntryID;
                // High importance is tested against the numeric value 2.
                HasHighImportance = email.Importance == 2;

                MessageHeader = MailWrapper.GetRDOMailHeader(email) ?? "";
                MessageId = MailWrapper.GetRDOMessageId(email) ?? "";
                // Subject, sender, recipients and ReceivedDate come from the outer message before
                // decryption, so they are filled even when decryption fails.
                Subject = email.Subject ?? "";
                Sender.Name = email.SenderName ?? "";
                Sender.Address = MailWrapper.GetSenderSMTPAddress(email);
                try
                {
                    var recipients = email.Recipients;
                    if (recipients != null && recipients.Count > 0)
                    {
                        for (int i = 1; i <= recipients.Count; i++)
                        {
                            RDORecipient recipient = recipients[i];
                            if (recipient != null)
                            {
                                string recipientName = recipients[i].Name;
                                if (string.IsNullOrEmpty(recipientName) || recipientName.Contains("@"))
                                {
                                    string receivedByName = email.ReceivedByName;
                                    if (!string.IsNullOrEmpty(receivedByName) && !receivedByName.Contains("@")) recipientName = receivedByName;
                                }
                                Recipients.Add(new AdressInfo() { Name = recipientName ?? "", Address = MailWrapper.GetRecipientSMTPAddress(recipient) });
                            }
                        }
                    }
                }
                catch (Exception e) { ErrorLog.Instance.Add(new ErrorLogItem(e, "")); }
                ReceivedDate = MailWrapper.GetReceivedTime(email, false);

                RDOMail usableEmail = email;
                // If GetDecryptedMessage throws, the failure flags and message are set and the
                // exception is rethrown to the outer catch, which logs it; body, attachments and
                // folders then stay empty. A null result sets DecryptionFailed and returns early
                // with the same effect.
                if (email as RDOEncryptedMessage != null)
                {
                    try { usableEmail = (email as RDOEncryptedMessage).GetDecryptedMessage(); }
                    catch (Exception e)
                    {
                        DecryptionFailed = true;
                        DecryptionFailedMessage = e.Message?.Trim() ?? "";
                        usableEmail = null;
                        throw;
                    }
                    DecryptionFailed = (usableEmail == null);
                    if (DecryptionFailed) return;
                }
                // Replaces the header read earlier from the outer message with the header of the
                // decrypted one.
                MessageHeader = MailWrapper.GetRDOMailHeader(usableEmail);

                Body = usableEmail.Body;
                try
                {
                    if (string.IsNullOrWhiteSpace(Body) && !string.IsNullOrWhiteSpace(usableEmail.HTMLBody)) Body = StripHTML(usableEmail.HTMLBody);
                    if (string.IsNullOrWhiteSpace(Body) && !string.IsNullOrWhiteSpace(usableEmail.RTFBody))
                    {
                        GetRichTextBox().Rtf = usableEmail.RTFBody;
                        Body = GetRichTextBox().Text;
                    }
                }
                catch (Exception e) { ErrorLog.Instance.Add(new ErrorLogItem(e, "")); }
                if (string.IsNullOrWhiteSpace(Body)) Body = "";

                SenderEmailType = usableEmail.SenderEmailType ?? "";
                // Read state and parent folders are taken from the outer email, not from
                // usableEmail.
                EmailHasBeenRead = !(email.UnRead);
                ReadParentFolders(email);
                if (readAttachmentInfo)
                {
                    if (cachedAttachments != null)
                    {
                        foreach (RDOAttachment attachment in cachedAttachments) Attachments.Add(attachment.FileName);
                    }
                    else
                    {
                        RDOAttachments email_attachments = usableEmail.Attachments;
                        if (email_attachments != null)
                        {
                            for (int j = 1; j <= email_attachments.Count; j++)
                            {
                                RDOAttachment attachment = email_attachments[j];
                                // Hidden attachments are skipped.
                                if (attachment != null && !attachment.Hidden)
                                {
                                    Attachments.Add(attachment.FileName);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) { ErrorLog.Instance.Add(new ErrorLogItem(e, "")); }
        }

        /// <summary>
        /// Uses the current path, so the hash changes whenever CurrentEmailFolderPath is updated.
        /// </summary>
        public string GetHash()
        {
            return GetHash(CurrentEmailFolderPath, EmailId);
        }

        public static string GetHash(string folderPath, string emailId)
        {
            // Example: folder "Inbox" and id "00AB" give "Inbox | 00AB".
            return folderPath + " | " + emailId;
        }

        public MailWrapper GetMailWrapper()
        {
            // Only the first recipient is used; with no recipients every recipient field is "".
            // TodaysDate is taken at call time, and FileName and FileExtension are left empty.
            return new MailWrapper("", "", "") { SenderName = Sender.Name, SenderNameInitials = MailWrapper.GetInitials(Sender.Name), SenderAddress = Sender.Address, SenderDomain = Sender.GetDomain(), RecipientName = Recipients.FirstOrDefault()?.Name ?? "", RecipientNameInitials = MailWrapper.GetInitials(Recipients.FirstOrDefault()?.Name ?? ""), RecipientAddress = Recipients.FirstOrDefault()?.Address ?? "", RecipientDomain = Recipients.FirstOrDefault()?.GetDomain() ?? "", Subject = Subject, EmailReceivedDate = ReceivedDate, TodaysDate = DateTime.Now, FileName = "", FileExtension = "" };
        }

        public static string StripHTML(string HTMLText, bool decode = true)
        {
            // Removes everything from '<' to the next '>', then decodes entities unless decode is
            // false: "<b>A &amp; B</b>" becomes "A & B". Text between tags, such as script
            // contents, is kept.
            Regex reg = new Regex("<[^>]+>", RegexOptions.IgnoreCase);
            var stripped = reg.Replace(HTMLText, "");
            return decode ? WebUtility.HtmlDecode(stripped) : stripped;
        }

        private RichTextBox GetRichTextBox()
        {
            if (_richTextBox == null) _richTextBox = new RichTextBox();
            return _richTextBox;
        }
    
        public Dictionary<string, string> GetSuccessfullySavedAttachments()
        {
            var savedAttachments = new Dictionary<string, string>();
            // Collects successful save-attachment tasks from all processed items, newest
            // processing date first.
            var all = ProcessedItems.OrderByDescending(p => p.ProcessedDate).SelectMany(p => p.DataListSaveAttachments).Where(t => t.ProcessStatus == TaskData.TaskProcessStatus.Success).ToList();
            foreach (var saveAttachment in all)
            {
                // The first entry per original name wins, so the newest saved copy is kept;
                // entries whose file no longer exists are skipped, letting an older existing copy
                // be used.
                if (!savedAttachments.ContainsKey(saveAttachment.OriginalAttachmentName) && File.Exists(saveAttachment.FullPath)) savedAttachments.Add(saveAttachment.OriginalAttachmentName, saveAttachment.FullPath);
            }
            return savedAttachments;
        }

        /// <summary>
        /// Keeps only EmailId and both folder paths and sets IsLegacyMessage; Id stays -1 and all
        /// lists are empty.
        /// </summary>
        public EmailInfo GetLegacyCopy()
        {
            return new EmailInfo()
            {
                EmailId = EmailId,
                OriginalEmailFolderPath = OriginalEmailFolderPath,
                CurrentEmailFolderPath = CurrentEmailFolderPath,
                IsLegacyMessage = true
            };
        }

        /// <summary>
        /// Walks the Parent chain through dynamic calls, recording each Folder's name with a level
        /// starting at 1. Parents that are not folders are passed over without being recorded, and
        /// errors are logged, leaving the levels read so far.
        /// </summary>
        private void ReadParentFolders(MailItem mail)
        {
            try
            {
                dynamic parent = mail;
                int level = 1;
                while (true)
                {
                    parent = parent.Parent;
                    if (parent is Folder folder) ParentFolders.Add(level++, folder.Name);
                    // Stops once the current object is null or has no parent, so the topmost
                    // object is never stepped past.
                    if (parent?.Parent == null) break;
                }
            }
            catch (Exception e) { ErrorLog.Instance.Add(new ErrorLogItem(e, "")); }
        }

        /// <summary>
        /// Unlike the MailItem version, stops at a folder named IPM_SUBTREE or at a top-level
        /// folder and records that folder's full path instead of its name. Example: path
        /// "\Mailbox\Inbox" still has an inner backslash after trimming, so "Inbox" is recorded;
        /// "\Mailbox" has none, so "Mailbox" is recorded and the walk ends.
        /// </summary>
        private void ReadParentFolders(RDOMail mail)
        {
            try
            {
                dynamic parent = mail;
                int level = 1;
                while (true)
                {
                    parent = parent.Parent;
                    if (parent as RDOFolder2 != null)
                    {
                        var rDOFolder2 = (parent as RDOFolder2);
                        if (rDOFolder2.Name == "IPM_SUBTREE" || !rDOFolder2.FolderPath.TrimStart('\\').Contains("\\"))
                        {
                            AddToParentFolders(rDOFolder2.FolderPath);
                            break;
                        }
                        else AddToParentFolders(rDOFolder2.Name);
                    }
                    else
                    {
                        // Plain RDOFolder parents add only their name and never end the walk
                        // early.
                        RDOFolder rDOFolder = parent as RDOFolder;
                        if (rDOFolder != null) AddToParentFolders(rDOFolder.Name);
                    }
                    if (parent?.Parent == null) break;
                }

                // A local function, so it shares and advances the loop's level counter; each call
                // uses a new key, which keeps Dictionary.Add from meeting a duplicate key.
                void AddToParentFolders(string folderName)
                {
                    // Trims surrounding spaces and backslashes, then turns inner backslashes into
                    // underscores: "\Store\Top" becomes "Store_Top".
                    folderName = folderName.Trim().Trim('\\');
                    ParentFolders.Add(level++, folderName.Replace("\\", "_"));
                }
            }
            catch (Exception e) { ErrorLog.Instance.Add(new ErrorLogItem(e, "")); }
        }
    }
}
