/*
 * Attachment-saving task settings: a StorageManager set to Attachment, an ExecutionManager and a
 * ZipManager, plus a sample filename and subject for previews.
 */
using SyreTo;

namespace SyreTo
{
    public class TaskSaveAttachments : Task
    {
        public string PreviewFilename { get; set; }
        public string PreviewSubject { get; set; }
        public StorageManager StorageManager { get; set; }
        public ExecutionManager ExecutionManager { get; set; }
        public ZipManager ZipManager { get; set; }

        /// <summary>
        /// Preview samples start as the SharedGlobalStringsV1 Dateiname and Betreff texts.
        /// </summary>
        public TaskSaveAttachments()
        {
            this.PreviewFilename = SharedGlobalStringsV1.Dateiname;
            this.PreviewSubject = SharedGlobalStringsV1.Betreff;
            this.StorageManager = new StorageManager(SyreTo.StorageManager.StorageObjectType.Attachment);
            this.ExecutionManager = new ExecutionManager();
            this.ZipManager = new ZipManager();
        }
    }
}
