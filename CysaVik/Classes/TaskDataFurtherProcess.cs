/*
 * Task data that carries a target kind (none, email or attachment) and a full path on top of
 * TaskData.
 */
namespace CysaVik.Classes
{
    public class TaskDataFurtherProcess : TaskData, IGetTaskDataFullname, IGetTaskDataStatus
    {
        public enum FurtherProcessTargets
        {
            None,
            Email,
            Attachment,
        }

        public FurtherProcessTargets Target { get; set; }

        public string FullPath { get; set; }
    }
}
