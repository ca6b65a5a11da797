using System.Collections.Generic;
using Redemption;

namespace IXDEVOProcessor.Classes
{
    /// <summary>
    /// One Redemption message of a mail (the mail itself or an embedded one) and its attachments.
    /// </summary>
    public class EmailAttachmentSetRDO
    {
        public RDOMail Email { get; set; }
        /// <summary>The message as received; Email may be its decrypted form.</summary>
        public RDOMail OriginalEmail { get; set; }
        public List<RDOAttachment> Attachments { get; set; } = new List<RDOAttachment>();
        public bool EmailIsEmbedded { get; set; }
    }
}
