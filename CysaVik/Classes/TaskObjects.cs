/*
 * Carries the objects a task run works on: the Outlook and Word applications and an RDO session,
 * plus per-item state such as the current email, attachment, zip entry, profile, folder paths and
 * collected attachment contents. ResetItemSpecificObjects clears the per-item part between items
 * and keeps the application objects, the session, TaskType and ProcessedDate.
 */
using Ionic.Zip;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using Redemption;
using System;
using System.Collections.Generic;

namespace CysaVik.Classes
{
    public class TaskObjects
    {
        public Microsoft.Office.Interop.Outlook.Application OutlookApplication { get; set; }
        public Microsoft.Office.Interop.Word.Application WordApplication { get; set; }

        public RDOSession Session { get; set; }
        public MailItem EMail { get; set; }
        public Attachment Attachment { get; set; }

        public RDOMail OriginalEMailRDO { get; set; }
        public RDOMail EMailRDO { get; set; }
        public RDOAttachment AttachmentRDO { get; set; }
        public Profile Profile { get; set; }
        public string CommonFolderPath { get; set; }
        public string EmailFolderPath { get; set; }
        public ZipEntry ZipEntry { get; set; }
        public string ZipArchiveName { get; set; }
        public EmailInfo EmailInfo { get; set; }
        public Task.Types TaskType { get; set; }
        public DateTime ProcessedDate { get; set; }
        public StorageManager StorageManager { get; set; }

        /// <summary>
        /// Holds a list per name, so several contents can sit under one attachment name.
        /// </summary>
        public Dictionary<string, List<byte[]>> AttachmentContentByName { get; set; } = new Dictionary<string, List<byte[]>>();
        public bool PseudoSaveZipArchive { get; set; } = false;

        public void ResetItemSpecificObjects()
        {
            EMail = null;
            Attachment = null;
            EMailRDO = null;
            OriginalEMailRDO = null;
            AttachmentRDO = null;
            ZipEntry = null;
            ZipArchiveName = null;
            Profile = null;
            CommonFolderPath = null;
            EmailFolderPath = null;
            EmailInfo = null;
            StorageManager = null;
            // Creates a new dictionary instead of calling Clear, so a reference handed out earlier
            // still holds the previous item's contents.
            AttachmentContentByName = new Dictionary<string, List<byte[]>>();
            PseudoSaveZipArchive = false;
        }
    }
}
