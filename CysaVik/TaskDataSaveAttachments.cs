/*
 * Result record of a saved attachment: original name, full path and embedded-email flag; it
 * reports task type SaveAttachment.
 */
namespace CysaVik
{
    public class TaskDataSaveAttachments : TaskData, IGetTaskDataFullname
    {
        public string OriginalAttachmentName { get; set; }
        public string FullPath { get; set; }
        public bool EmailIsEmbedded { get; set; }
        public override Task.Types GetTaskType()
        {
            return Task.Types.SaveAttachment;
        }
    }
}
