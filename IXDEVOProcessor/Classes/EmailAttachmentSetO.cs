using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

namespace IXDEVOProcessor.Classes
{
    /// <summary>
    /// One Outlook message of a mail (the mail itself or an embedded one) and its attachments.
    /// </summary>
    public class EmailAttachmentSetO
    {
        public MailItem Email { get; set; }
        public List<Attachment> Attachments { get; set; } = new List<Attachment>();
        public bool EmailIsEmbedded { get; set; }
    }
}
