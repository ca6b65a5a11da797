/*
 * Flattens an Outlook message read through Redemption, together with its nested attached messages,
 * into a list of per-message attachment sets, then finds the folder where the first attachment
 * that passes the filters would be stored. The constructor reads the top-level message first, then
 * any queued nested messages. Plain nested messages are read recursively at once. Once an
 * encrypted message has been seen, nested messages are saved to temporary files and read in the
 * constructor's later loop instead. _isEncrypted is never cleared, so it stays set for every later
 * message in the same instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CysaVik;
using CysaVik.Classes;
using System.Linq;
using Redemption;

namespace IXDEVOProcessor.Classes
{
    public class EmailAttachmentSetsRDO : IXDEVOProcessor.Interfaces.IGetCommonFolderPath
    {
        #region Variables

        /// <summary>
        /// Temporary .msg copies of embedded messages still waiting to be read; ReadFromEmail adds
        /// to it and the constructor drains it.
        /// </summary>
        private List<string> _embeddedMailPaths = new List<string>();
        private bool _isEncrypted;
        private DateTime _processedDate;

        #endregion Variables

        #region Properties

        /// <summary>
        /// One entry per message read, in reading order; GetCommonFolderPath treats the first entry
        /// as the top-level message.
        /// </summary>
        public List<EmailAttachmentSetRDO> Items { get; set; } = new List<EmailAttachmentSetRDO>();
        public string EmailFolderPath { get; set; }

        #endregion Properties

        #region Constructors

        public EmailAttachmentSetsRDO(RDOMail email, string emailFolderPath, DateTime processedDate)
        {
            try
            {
                _processedDate = processedDate;
                EmailFolderPath = emailFolderPath;

                ReadFromEmail(email, false);

                // Reading a saved message can queue more paths, so passes repeat until the list
                // stays empty.
                while (_embeddedMailPaths.Any())
                {
                    // Counting down keeps RemoveAt(index) correct: paths that ReadFromEmail
                    // appends during this pass land above index and are left for the next pass.
                    for (int index = _embeddedMailPaths.Count - 1; index >= 0; index--)
                    {
                        OutlookHelper.Collect(); // helps get rid of locked embedded emails
                        string embeddedMailPath = _embeddedMailPaths[index];
                        try
                        {
                            RDOMail embeddedEmail = email.Session.GetMessageFromMsgFile(embeddedMailPath);
                            ReadFromEmail(embeddedEmail, true);
                            File.Delete(embeddedMailPath);
                        }
                        catch (Exception ex)
                        {
                            // Logged, and the temp copy is deleted all the same.
                            ErrorLog.Instance.Add(new ErrorLogItem(ex, embeddedMailPath));
                            try { File.Delete(embeddedMailPath); } catch { }
                        }

                        // The path is removed whether or not reading succeeded, so a failing file
                        // cannot keep the loop running.
                        _embeddedMailPaths.RemoveAt(index);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
            }
        }

        #endregion Constructors

        #region Methods

        private void ReadFromEmail(RDOMail email, bool emailIsEmbedded)
        {
            try
            {
                EmailAttachmentSetRDO emailAttachmentSet = new EmailAttachmentSetRDO() { OriginalEmail = email, EmailIsEmbedded = emailIsEmbedded };
                bool isSigned = false;
                // Encrypted messages count as signed for the signature filter below.
                if (email is RDOEncryptedMessage)
                {
                    _isEncrypted = true;
                    isSigned = true;
                    RDOMail decryptedEmail = (email as RDOEncryptedMessage).GetDecryptedMessage();
                    // The decrypted copy replaces the message only if it has attachments;
                    // otherwise Email stays the encrypted message, and OriginalEmail keeps the
                    // message as passed in either way.
                    if (decryptedEmail.Attachments.Count > 0)
                    {
                        email = decryptedEmail;
                    }
                }
                emailAttachmentSet.Email = email;
                Items.Add(emailAttachmentSet);

                RDOAttachments attachments = email.Attachments;
                if (attachments != null)
                {
                    // Redemption collections are 1-based, so the loop runs from 1 to Count
                    // inclusive.
                    for (int index = 1; index <= attachments.Count; index++)
                    {
                        RDOAttachment rdoAttachment = attachments[index];
                        if (rdoAttachment != null)
                        {
                            if (rdoAttachment.Type == rdoAttachmentType.olEmbeddedItem)
                            {
                                RDOMail embeddedEmail = rdoAttachment.EmbeddedMsg;
                                if (embeddedEmail != null)
                                {
                                    // After an encrypted message has been seen, the nested message
                                    // is saved to a temp file with the attachment's extension and
                                    // read later from that copy rather than through EmbeddedMsg.
                                    if (_isEncrypted)
                                    {
                                        string path = AppData.GetTempFileName() + Path.GetExtension(rdoAttachment.FileName);
                                        embeddedEmail.SaveAs(path);
                                        _embeddedMailPaths.Add(path);
                                    }
                                    else
                                    {
                                        ReadFromEmail(embeddedEmail, true);
                                    }

                                    // The embedded message also stays listed as an attachment of
                                    // its parent set.
                                    emailAttachmentSet.Attachments.Add(rdoAttachment);
                                }
                            }
                            else if (!rdoAttachment.Hidden &&
                                     !((isSigned && rdoAttachment.FileName == "Untitled Attachment" && rdoAttachment.AsText.Contains("filename=\"smime.p7s\"")) ||
                                     rdoAttachment.FileName == "smime.p7s"))
                            {
                                // Reached only for visible attachments that are not an S/MIME
                                // signature: any file named smime.p7s is skipped, and in a signed
                                // message so is an "Untitled Attachment" whose text names
                                // smime.p7s.
                                emailAttachmentSet.Attachments.Add(rdoAttachment);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
            }
        }

        #region Shared Methods

        /// <summary>
        /// The first attachment that passes both the mail and attachment filters decides the
        /// result: the parent directory of its storage path, or "" if the storage manager returned
        /// an empty path or an error. If nothing passes, "" is returned with errorMessage left
        /// empty. For example, a storage path C:\Out\Job\a.pdf yields C:\Out\Job.
        /// </summary>
        public string GetCommonFolderPath(Profile profile, StorageManager storageManager, EmailInfo topLevelEmailInfo,
            Dictionary<string, List<byte[]>> attachmentContentByName, out string errorMessage)
        {
            string commonFolderPath = "";
            errorMessage = "";
            foreach (EmailAttachmentSetRDO emailAttachmentSetRDO in Items)
            {
                // Nested messages get a new EmailInfo that shares the top-level message's original
                // folder path.
                EmailInfo emailInfo = emailAttachmentSetRDO == Items.First() ? topLevelEmailInfo : new EmailInfo(emailAttachmentSetRDO.Email,
                    emailAttachmentSetRDO.Attachments, topLevelEmailInfo.OriginalEmailFolderPath, -1, false);

                if (profile.Filter.IsValidMail(emailInfo))
                {
                    foreach (RDOAttachment rdoAttachment in emailAttachmentSetRDO.Attachments)
                    {
                        if (profile.Filter.IsValidAttachment(rdoAttachment, profile.EmbeddedMessageHandling, false))
                        {
                            TaskObjects taskObjects = new TaskObjects()
                            {
                                Profile = profile, EMailRDO = emailAttachmentSetRDO.Email, AttachmentRDO = rdoAttachment, EmailInfo = emailInfo,
                                ProcessedDate = _processedDate, AttachmentContentByName = attachmentContentByName
                            };
                            string storagePath = storageManager.GetStoragePathCombinedRDO(taskObjects, out errorMessage);
                            if (!String.IsNullOrEmpty(storagePath) && String.IsNullOrEmpty(errorMessage))
                            {
                                commonFolderPath = new DirectoryInfo(storagePath).Parent.FullName;
                                return commonFolderPath;
                            }
                            else
                            {
                                return "";
                            }
                        }
                    }
                }
            }
            return commonFolderPath;
        }

        #endregion Shared Methods

        #endregion Methods
    }
}
