/*
 * Result record for a further-process step, holding its target kind and full path; GetTaskType is
 * not overridden.
 */
namespace SyreTo
{
    public class TaskDataFurtherProcess : TaskData, IGetTaskDataFullname
    {
        public enum FurtherProcessTargets
        {
            None,
            Email,
            Attachment
        }


        public FurtherProcessTargets Target { get; set; }
        public string FullPath { get; set; }
    }
}
