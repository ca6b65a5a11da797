/*
 * Print task settings: separate page settings for the message and for its attachments, flags
 * choosing which get printed, and plain-text font settings.
 */
using Microsoft.Office.Interop.Outlook;

namespace SyreTo
{
    public class TaskPrint : Task
    {
        public PagePrintSettings MessagePrintSettings { get; set; }
        public bool PrintMessage { get; set; }

        public PagePrintSettings AttachmentPrintSettings { get; set; }
        public bool PrintAttachments { get; set; }

        public BasicFontSettings PlainTextFontSettings { get; set; }

        /// <summary>
        /// New tasks print the message only, not attachments.
        /// </summary>
        public TaskPrint()
        {
            this.MessagePrintSettings = new PagePrintSettings();
            this.PrintMessage = true;
            this.AttachmentPrintSettings = new PagePrintSettings();
            this.PrintAttachments = false;
            this.PlainTextFontSettings = new BasicFontSettings();
        }
    }
}
