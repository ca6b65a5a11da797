using System;
using Newtonsoft.Json;

namespace CysaVik
{
    /// <summary>
    /// Print result; only the type, printer and attachment name are stored in JSON.
    /// </summary>
    public class TaskDataPrint : TaskData
    {
        public enum Types
        {
            None,
            Message,
            Attachment
        }

        public Types Type { get; set; }
        public string PrinterName { get; set; }
        public string AttachmentFileName { get; set; }

        // do not store this information as JSON; set every time the preview is shown or the task is executed new
        [JsonIgnore]
        public PagePrintSettings PrintSettings { get; set; }

        // do not store this information as JSON; set every time the preview is shown or the task is executed new
        [JsonIgnore]
        public BasicFontSettings PlainTextFontSettings { get; set; }

        // do not store this information as JSON; set every time the preview is shown or the task is executed new
        [JsonIgnore]
        public BasicFontSettings MessageFontSettings { get; set; }
        [JsonIgnore]
        public bool UseCustomMessageFontSettings { get; set; }

        public TaskDataPrint()
        {
            this.Type = Types.None;
            this.PrinterName = "";
            this.AttachmentFileName = "";
            this.PrintSettings = new PagePrintSettings();
            this.PlainTextFontSettings = new BasicFontSettings();
            this.MessageFontSettings = new BasicFontSettings();
        }

        public override Task.Types GetTaskType()
        {
            return Task.Types.Print;
        }
    }
}
