using CysaVik.Classes;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Exception = System.Exception;

namespace CysaVik
{
    /// <summary>
    /// The values of one mail (and attachment) that the placeholders of folder and file names are
    /// replaced from (see PropertyReader), plus the static helpers that read a mail's addresses,
    /// header, message id and received time from Outlook or Redemption.
    /// </summary>
    public class MailWrapper
    {
        public const string PR_TRANSPORT_MESSAGE_HEADERS = "http://schemas.microsoft.com/mapi/proptag/0x007D001F";
        public const string PR_INTERNET_MESSAGE_ID = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";
        public const string PR_SENDER_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x5D01001F";
        public const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001F";

        public string SenderName { get; set; } = "";
        public string SenderNameInitials { get; set; } = "";
        public string SenderAddress { get; set; } = "";
        public string SenderDomain { get; set; } = "";
        public string RecipientName { get; set; } = "";
        public string RecipientNameInitials { get; set; } = "";
        public string RecipientAddress { get; set; } = "";
        public string RecipientDomain { get; set; } = "";
        public string Subject { get; set; } = "";
        public DateTime EmailReceivedDate { get; set; } = DateTime.MinValue;
        public DateTime TodaysDate { get; set; } = DateTime.Now;
        /// <summary>Attachment name without extension, or for a mail its subject.</summary>
        public string FileName { get; set; } = "";
        /// <summary>With its dot, e.g. ".pdf"; empty for a mail (the writer adds the file type's extension).</summary>
        public string FileExtension { get; set; } = "";
        /// <summary>Names of the mail's folders by level, 1 = the folder holding the mail; only the levels below ParentFolderNameToStopAt.</summary>
        public Dictionary<int, string> ParentFolderNames { get; set; } = new Dictionary<int, string>();

        public MailWrapper(string subject, string fileName, string fileExtension)
        {
            Subject = subject ?? "";
            FileName = fileName ?? "";
            FileExtension = fileExtension ?? "";
        }

        /// <summary>
        /// Sample values for the file name preview; the caller sets the preview file name and subject.
        /// </summary>
        public MailWrapper(Task.Types taskType, string fileExtension)
        {
            SenderName = RecipientName = SharedGlobalStrings.MaxMustermann;
            SenderNameInitials = RecipientNameInitials = GetInitials(SharedGlobalStrings.MaxMustermann);
            SenderAddress = RecipientAddress = SharedGlobalStrings.MaxMustermannDe;
            SenderDomain = RecipientDomain = GetDomain(SharedGlobalStrings.MaxMustermannDe);
            Subject = SharedGlobalStrings.Betreff;
            FileName = taskType == Task.Types.SaveAttachment ? SharedGlobalStrings.Anhang : Subject;
            FileExtension = fileExtension ?? "";
            EmailReceivedDate = DateTime.Now;
            for (int level = 1; level <= 20; level++) ParentFolderNames[level] = SharedGlobalStrings.ElternordnernameEbene + " " + level;
        }

        /// <summary>
        /// The values of the mail (and attachment) being processed. The folder levels end below the
        /// folder named parentFolderNameToStopAt (all levels when it is empty or not found). With
        /// withoutSpecialCharacters every text value is made usable in a path
        /// (GetPropertyWithoutSpecialCharacters).
        /// </summary>
        public MailWrapper(TaskObjects taskObjects, string parentFolderNameToStopAt, bool withoutSpecialCharacters)
        {
            EmailInfo info = taskObjects.EmailInfo
                             ?? (taskObjects.EMailRDO != null ? new EmailInfo(taskObjects.EMailRDO, null, taskObjects.EmailFolderPath, -1, false)
                                                              : new EmailInfo(taskObjects.EMail, null, taskObjects.EmailFolderPath, -1, false));
            MailWrapper values = info.GetMailWrapper();
            SenderName = values.SenderName; SenderNameInitials = values.SenderNameInitials; SenderAddress = values.SenderAddress; SenderDomain = values.SenderDomain;
            RecipientName = values.RecipientName; RecipientNameInitials = values.RecipientNameInitials; RecipientAddress = values.RecipientAddress; RecipientDomain = values.RecipientDomain;
            Subject = values.Subject;
            EmailReceivedDate = values.EmailReceivedDate;
            TodaysDate = values.TodaysDate;

            foreach (var level in info.ParentFolders.OrderBy(f => f.Key))
            {
                if (!string.IsNullOrWhiteSpace(parentFolderNameToStopAt) && string.Equals(level.Value, parentFolderNameToStopAt.Trim().Trim('\\'), StringComparison.CurrentCultureIgnoreCase))
                    break;
                ParentFolderNames[level.Key] = level.Value;
            }

            string attachmentName = taskObjects.AttachmentRDO != null ? taskObjects.AttachmentRDO.FileName : taskObjects.Attachment?.FileName;
            if (attachmentName != null)
            {
                FileName = Path.GetFileNameWithoutExtension(attachmentName);
                FileExtension = Path.GetExtension(attachmentName);
            }
            else
            {
                FileName = string.IsNullOrWhiteSpace(Subject) ? SharedGlobalStrings.Unbenannt : Subject;
            }

            if (withoutSpecialCharacters)
            {
                SenderName = GetPropertyWithoutSpecialCharacters(SenderName);
                SenderNameInitials = GetPropertyWithoutSpecialCharacters(SenderNameInitials);
                SenderAddress = GetPropertyWithoutSpecialCharacters(SenderAddress);
                SenderDomain = GetPropertyWithoutSpecialCharacters(SenderDomain);
                RecipientName = GetPropertyWithoutSpecialCharacters(RecipientName);
                RecipientNameInitials = GetPropertyWithoutSpecialCharacters(RecipientNameInitials);
                RecipientAddress = GetPropertyWithoutSpecialCharacters(RecipientAddress);
                RecipientDomain = GetPropertyWithoutSpecialCharacters(RecipientDomain);
                Subject = GetPropertyWithoutSpecialCharacters(Subject);
                FileName = GetPropertyWithoutSpecialCharacters(FileName);
                // as in the preview (StorageManager.GetTestPath): replacing non-alphanumerics also takes the dot
                if (!string.IsNullOrWhiteSpace(FileExtension))
                    FileExtension = (Options.Instance.Other.ReplaceNonAlphaNumericsInProperties ? "." : "") + GetPropertyWithoutSpecialCharacters(FileExtension);
                ParentFolderNames = ParentFolderNames.ToDictionary(f => f.Key, f => GetPropertyWithoutSpecialCharacters(f.Value));
            }
        }

        #region Values for paths

        private const string InvalidFileNameCharacters = "\"<>|:*?\\/";

        /// <summary>
        /// Makes a mail value usable as a file or folder name: characters not allowed in file names
        /// become "_" (so "Re: Offer" gives "Re_ Offer"). With the option
        /// ReplaceNonAlphaNumericsInProperties every run of other characters than letters and digits
        /// becomes one "_", and "_" at both ends is removed (".pdf" gives "pdf").
        /// </summary>
        public static string GetPropertyWithoutSpecialCharacters(string property)
        {
            string result = GetFileNameWithoutInvalidCharacters(property);
            if (Options.Instance.Other.ReplaceNonAlphaNumericsInProperties)
            {
                result = Regex.Replace(result, @"[^\p{L}\p{N}]+", "_").Trim('_');
            }
            return result;
        }

        /// <summary>
        /// Replaces each character that Windows does not allow in a file name (and control
        /// characters) with "_".
        /// </summary>
        public static string GetFileNameWithoutInvalidCharacters(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "";
            var sb = new StringBuilder(fileName.Length);
            foreach (char c in fileName) sb.Append(c < 32 || InvalidFileNameCharacters.IndexOf(c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        /// <summary>
        /// The first letter or digit of each word, upper case: "Max Mustermann" gives "MM". For an
        /// address only its part before the "@" counts ("max.mustermann@firma.de" gives "MM").
        /// </summary>
        public static string GetInitials(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            if (name.Contains("@")) name = name.Substring(0, name.IndexOf('@'));
            var words = name.Split(new[] { ' ', '\t', ',', '.', '-', '_', ';', '(', ')', '"', '\'' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Concat(words.Select(w => w.FirstOrDefault(char.IsLetterOrDigit)).Where(c => c != default(char)).Select(char.ToUpper));
        }

        private static string GetDomain(string address)
        {
            return !string.IsNullOrEmpty(address) && address.Contains("@") ? address.Substring(address.IndexOf('@') + 1) : "";
        }

        #endregion

        #region Mail values from Outlook and Redemption

        /// <summary>
        /// The sender's SMTP address. An Exchange sender ("EX") is resolved through
        /// PR_SENDER_SMTP_ADDRESS or its address entry; otherwise the plain address.
        /// </summary>
        public static string GetSenderSMTPAddress(MailItem mail)
        {
            try
            {
                if (mail.SenderEmailType == "EX")
                {
                    string address = GetStringProperty(() => mail.PropertyAccessor.GetProperty(PR_SENDER_SMTP_ADDRESS));
                    if (string.IsNullOrEmpty(address) && mail.Sender != null) address = GetSMTPAddress(mail.Sender);
                    if (!string.IsNullOrEmpty(address)) return address;
                }
                return mail.SenderEmailAddress ?? "";
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                return "";
            }
        }

        public static string GetSenderSMTPAddress(RDOMail mail)
        {
            try
            {
                if (mail.SenderEmailType == "EX")
                {
                    string address = mail.Sender?.SMTPAddress;
                    if (!string.IsNullOrEmpty(address)) return address;
                }
                return mail.SenderEmailAddress ?? "";
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                return "";
            }
        }

        public static string GetRecipientSMTPAddress(Recipient recipient)
        {
            AddressEntry entry = recipient.AddressEntry;
            string address = entry != null && entry.Type == "EX" ? GetSMTPAddress(entry) : "";
            return string.IsNullOrEmpty(address) ? recipient.Address ?? "" : address;
        }

        public static string GetRecipientSMTPAddress(RDORecipient recipient)
        {
            string address = "";
            try { address = recipient.SMTPAddress; } catch { }
            return string.IsNullOrEmpty(address) ? recipient.Address ?? "" : address;
        }

        /// <summary>
        /// The SMTP address of an address entry; an Exchange entry ("EX") is resolved through
        /// PR_SMTP_ADDRESS.
        /// </summary>
        public static string GetSMTPAddress(AddressEntry addressEntry)
        {
            if (addressEntry == null) return "";
            if (addressEntry.Type == "EX")
            {
                string address = GetStringProperty(() => addressEntry.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS));
                if (!string.IsNullOrEmpty(address)) return address;
            }
            return addressEntry.Address ?? "";
        }

        /// <summary>The internet headers (PR_TRANSPORT_MESSAGE_HEADERS); "" when the mail has none.</summary>
        public static string GetOutlookMailHeader(MailItem mail)
        {
            return GetStringProperty(() => mail.PropertyAccessor.GetProperty(PR_TRANSPORT_MESSAGE_HEADERS));
        }

        public static string GetRDOMailHeader(RDOMail mail)
        {
            return mail == null ? "" : GetStringProperty(() => mail.Fields[PR_TRANSPORT_MESSAGE_HEADERS]);
        }

        /// <summary>The internet message id (PR_INTERNET_MESSAGE_ID) with its angle brackets; "" when the mail has none.</summary>
        public static string GetOutlookMessageId(MailItem mail)
        {
            return GetStringProperty(() => mail.PropertyAccessor.GetProperty(PR_INTERNET_MESSAGE_ID));
        }

        public static string GetRDOMessageId(RDOMail mail)
        {
            return mail == null ? "" : GetStringProperty(() => mail.Fields[PR_INTERNET_MESSAGE_ID]);
        }

        /// <summary>
        /// The received time, or the sent time when the received time is missing or not plausible
        /// (before 1981 or 20 years ahead), as the watcher reads it; DateTime.MinValue when neither
        /// is. Local time, or UTC with universalTime.
        /// </summary>
        public static DateTime GetReceivedTime(MailItem mail, bool universalTime)
        {
            return GetPlausibleTime(() => mail.ReceivedTime, () => mail.SentOn, universalTime);
        }

        public static DateTime GetReceivedTime(RDOMail mail, bool universalTime)
        {
            return GetPlausibleTime(() => mail.ReceivedTime, () => mail.SentOn, universalTime);
        }

        private static DateTime GetPlausibleTime(Func<DateTime> receivedTime, Func<DateTime> sentOn, bool universalTime)
        {
            foreach (var read in new[] { receivedTime, sentOn })
            {
                try
                {
                    DateTime dt = read();
                    if (dt.Year > 1980 && dt.Year < DateTime.Today.AddYears(20).Year) return universalTime ? dt.ToUniversalTime() : dt;
                }
                catch (Exception ex) { ErrorLog.Instance.Add(new ErrorLogItem(ex, "")); }
            }
            return DateTime.MinValue;
        }

        /// <summary>A missing property throws in Outlook; it reads as "".</summary>
        private static string GetStringProperty(Func<object> read)
        {
            try { return read() as string ?? ""; }
            catch { return ""; }
        }

        #endregion
    }
}
