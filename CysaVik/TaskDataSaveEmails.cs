/*
 * Holds the chosen email file type and full path as extra task data.
 */
namespace CysaVik
{
    public class TaskDataSaveEmails : TaskData, IGetTaskDataFullname, IGetTaskDataStatus
    {
        public TaskSaveEmails.FileTypes FileType { get; set; }
        public string FullPath { get; set; }
    }
}
