/*
 * Print task settings, with page and font settings for the message and for attachments and a
 * ZipManager. The export writes only values that differ from a fresh TaskPrint.
 */
using System;
using System.Collections.Generic;
using CysaVik.Classes.CSV;

namespace CysaVik
{
    public class TaskPrint : Task, CysaVik.Classes.CSV.IAddValuesForCSVExport
    {
        public bool PrintMessage { get; set; } = true;
        public PagePrintSettings MessagePrintSettings { get; set; } = new PagePrintSettings();
        public BasicFontSettings MessageFontSettings { get; set; } = new BasicFontSettings();
        public bool UseCustomMessageFontSettings { get; set; }

        public bool PrintAttachments { get; set; }
        public PagePrintSettings AttachmentPrintSettings { get; set; } = new PagePrintSettings();
        public BasicFontSettings PlainTextFontSettings { get; set; } = new BasicFontSettings();
        public ZipManager ZipManager { get; set; } = new ZipManager();

        /// <summary>
        /// Flags are compared with a new TaskPrint. PrintMessage defaults to true and is written
        /// only when false; Active, UseCustomMessageFontSettings and PrintAttachments are written
        /// only when true. The nested settings objects and the ZipManager are always called, with a
        /// target that tells them which keys to use, and decide on their own entries.
        /// </summary>
        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues)
        {
            TaskPrint profileDefaultValueObject = new TaskPrint();
            if (!Active.Equals(profileDefaultValueObject.Active))
                dictValues.Add(ColumnInfo.ProfileProperties.TaskPrintActive, Importer.GetBoolAsString(Active));
            if (!PrintMessage.Equals(profileDefaultValueObject.PrintMessage))
                dictValues.Add(ColumnInfo.ProfileProperties.TaskPrintPrintMessage, Importer.GetBoolAsString(PrintMessage));

            MessagePrintSettings.AddValuesForCSVExport(dictValues, Targets.Message);

            if (!UseCustomMessageFontSettings.Equals(profileDefaultValueObject.UseCustomMessageFontSettings))
                dictValues.Add(ColumnInfo.ProfileProperties.TaskPrintPrintMessageUseCustomFontSettings, Importer.GetBoolAsString(UseCustomMessageFontSettings));

            MessageFontSettings.AddValuesForCSVExport(dictValues, BasicFontSettings.Targets.Message);

            if (!PrintAttachments.Equals(profileDefaultValueObject.PrintAttachments))
                dictValues.Add(ColumnInfo.ProfileProperties.TaskPrintPrintAttachments, Importer.GetBoolAsString(PrintAttachments));

            AttachmentPrintSettings.AddValuesForCSVExport(dictValues, Targets.Attachment);

            PlainTextFontSettings.AddValuesForCSVExport(dictValues, BasicFontSettings.Targets.PlainText);
            ZipManager.AddValuesForCSVExport(dictValues, Task.Types.Print);
        }

        /// <summary>
        /// Passed to PagePrintSettings so its export uses the message or the attachment print keys.
        /// </summary>
        public enum Targets
        {
            Message,
            Attachment
        }
    }
}
