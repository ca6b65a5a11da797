/*
 * Settings for saving attachments: a preview file name and subject used for path previews, plus
 * storage, execution and zip managers whose exports are combined into one profile export.
 */
using CysaVik.Classes.CSV;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CysaVik
{
    public class TaskSaveAttachments : Task, CysaVik.Classes.CSV.IAddValuesForCSVExport
    {
        public string PreviewFilename { get; set; }
        public string PreviewSubject { get; set; }
        public StorageManager StorageManager { get; set; }
        public ExecutionManager ExecutionManager { get; set; }
        public ZipManager ZipManager { get; set; }

        /// <summary>
        /// Preview values start as localized placeholder words. The StorageManager is created for
        /// attachments, so resolved names get the file extension appended.
        /// </summary>
        public TaskSaveAttachments() : base()
        {
            PreviewFilename = SharedGlobalStrings.Dateiname;
            PreviewSubject = SharedGlobalStrings.Betreff;
            StorageManager = new StorageManager(StorageManager.StorageObjectType.Attachment);
            ExecutionManager = new ExecutionManager();
            ZipManager = new ZipManager();
        }

        /// <summary>
        /// Preview strings are compared with the localized defaults of a new instance, so they are
        /// exported only once they differ from those words. The StorageManager takes its attachment
        /// branch, and all three managers add to the same dictionary.
        /// </summary>
        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues)
        {
            TaskSaveAttachments profileDefaultValueObject = new TaskSaveAttachments();
            if (!Active.Equals(profileDefaultValueObject.Active))
                dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsActive, Importer.GetBoolAsString(Active));
            if (!string.Equals(PreviewFilename, profileDefaultValueObject.PreviewFilename))
                dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsPreviewFilename, PreviewFilename);
            if (!string.Equals(PreviewSubject, profileDefaultValueObject.PreviewSubject))
                dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsPreviewSubject, PreviewSubject);
            StorageManager.AddValuesForCSVExport(dictValues, Task.Types.SaveAttachment);
            ExecutionManager.AddValuesForCSVExport(dictValues, Task.Types.SaveAttachment);
            ZipManager.AddValuesForCSVExport(dictValues, Task.Types.SaveAttachment);
        }
    }
}
