/*
 * Task data for one attachment replacement. SetAsFailed sets Replaced to false, the Error status
 * and the message in a single call, so the three stay consistent.
 */
namespace CysaVik.Classes
{
    public class TaskDataReplaceAttachments : TaskData
    {
        public string OriginalAttachmentName { get; set; }

        public string FullPath { get; set; }
        public bool Replaced { get; set; }

        public void SetAsFailed(string errorMessage)
        {
            Replaced = false;
            ProcessStatus = TaskProcessStatus.Error;
            ErrorMessage = errorMessage;
        }
    }
}
