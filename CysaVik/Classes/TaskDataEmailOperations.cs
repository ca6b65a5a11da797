/*
 * Groups four email operations, each tracked as its own TaskData, with a Target of Email or Copy,
 * and folds their statuses into this task's status.
 */
using System.Collections.Generic;
using System.Linq;

namespace CysaVik.Classes
{
    public class TaskDataEmailOperations : TaskData
    {
        public enum Targets
        {
            Email,
            Copy,
        }

        public Targets Target { get; set; }
        public TaskData MarkEmailAsRead { get; set; } = new TaskData();
        public TaskData MarkEmailAsTask { get; set; } = new TaskData();
        public TaskData AssignCategories { get; set; } = new TaskData();
        public TaskData AddSubjectPrefix { get; set; } = new TaskData();

        public void UpdateTaskProcessStatus()
        {
            // An error in any operation outweighs success elsewhere: Success for read plus Error
            // for categories gives Error. Statuses other than these two don't count, so they lead
            // to None. All four operations must be non-null, or the lambda throws.
            var tasks = new List<TaskData> { MarkEmailAsRead, MarkEmailAsTask, AssignCategories, AddSubjectPrefix };

            if (tasks.Any(t => t.ProcessStatus == TaskProcessStatus.Error))
                ProcessStatus = TaskProcessStatus.Error;
            else if (tasks.Any(t => t.ProcessStatus == TaskProcessStatus.Success))
                ProcessStatus = TaskProcessStatus.Success;
            else
                ProcessStatus = TaskProcessStatus.None;
        }
    }
}
