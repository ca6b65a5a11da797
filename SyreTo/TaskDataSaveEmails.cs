/*
 * Result record for a saved email: file type, full path, and task type SaveEmail.
 */
namespace SyreTo
{
    public class TaskDataSaveEmails : TaskData, IGetTaskDataFullname
    {
        public TaskSaveEmails.FileTypes FileType { get; set; }

        public string FullPath { get; set; }
        public override Task.Types GetTaskType()
        {
            return Task.Types.SaveEmail;
        }
    }
}
