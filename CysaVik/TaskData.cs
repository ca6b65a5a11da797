/*
 * Defines the per-task result record. TaskData holds the internal ProcessStatus, the
 * ExecutionStatus, the profile it ran for, an error message and a try count. The two interfaces
 * expose the status fields together with either the task type or a full path. Subclasses override
 * GetTaskType, and the static helpers turn a status into display text and decide which statuses
 * are persisted.
 */
using System.Linq;


namespace CysaVik
{
    public interface IGetTaskDataStatus
    {
        Task.Types GetTaskType();
        TaskData.TaskProcessStatus ProcessStatus { get; set; }
        string ErrorMessage { get; set; }
    }
    public interface IGetTaskDataFullname
    {
        string FullPath { get; set; }
        TaskData.TaskProcessStatus ProcessStatus { get; set; }
        string ErrorMessage { get; set; }
    }

    // basic class to hold process status object
    public class TaskData : IGetTaskDataStatus
    {
        public enum TaskProcessStatus
        {
            None,
            Success,
            Error,
            NoMatch,
            NotOverwritten
        }

        public enum TaskExecutionStatus
        {
            None,
            Success,
            Error
        }

        // internal
        public TaskProcessStatus ProcessStatus { get; set; }
        // external (from software view)
        public TaskExecutionStatus ExecutionStatus { get; set; }

        public int ProfileId { get; set; }
        public string ProfileName { get; set; }
        /// <summary>
        /// Write-only: assigning a Profile copies just its Id and Name, so no reference is kept,
        /// and a null value throws NullReferenceException.
        /// </summary>
        public Profile Profile
        {
            set
            {
                this.ProfileId = value.Id;
                this.ProfileName = value.Name;
            }
        }

        public string ErrorMessage { get; set; }

        public int Tries { get; set; }

        /// <summary>
        /// A new record starts unprocessed, with ProcessedItem.cDefaultProfileId, empty texts and
        /// zero tries.
        /// </summary>
        public TaskData()
        {
            this.ProcessStatus = TaskProcessStatus.None;
            this.ExecutionStatus = TaskExecutionStatus.None;
            this.ProfileId = ProcessedItem.cDefaultProfileId;
            this.ProfileName = "";
            this.ErrorMessage = "";
            this.Tries = 0;
        }

        public string GetProcessStatusText()
        {
            return GetProcessStatusText(this.ProcessStatus);
        }
        /// <summary>
        /// Returns the message with a " | " prefix for appending after the status text, e.g.
        /// "timeout" gives " | timeout", or "" when there is no message.
        /// </summary>
        public string GetErrorMessageFormatted()
        {
            if (!string.IsNullOrEmpty(this.ErrorMessage))
            {
                return " | " + this.ErrorMessage;
            }
            return "";
        }

        /// <summary>
        /// Only Success, Error and NotOverwritten count as persistable; None and NoMatch do not.
        /// </summary>
        public static bool GetIsTaskDataPersistable(TaskProcessStatus processStatus)
        {
            return (processStatus == TaskProcessStatus.Success || processStatus == TaskProcessStatus.Error || processStatus == TaskProcessStatus.NotOverwritten);
        }

        /// <summary>
        /// Values outside the enum reach the default branch and give an empty string.
        /// </summary>
        public static string GetProcessStatusText(TaskProcessStatus processStatus)
        {
            switch (processStatus)
            {
                case TaskProcessStatus.None:
                    return SharedGlobalStrings.Unbearbeitet;
                case TaskProcessStatus.Success:
                    return SharedGlobalStrings.Erfolg;
                case TaskProcessStatus.Error:
                    return SharedGlobalStrings.Fehler;
                case TaskProcessStatus.NoMatch:
                    return SharedGlobalStrings.KeinTreffer;
                case TaskProcessStatus.NotOverwritten:
                    return SharedGlobalStrings.NichtÜberschrieben;
                default:
                    return "";
            }
        }

        /// <summary>
        /// The base returns SaveEmail; subclasses override it.
        /// </summary>
        public virtual Task.Types GetTaskType()
        {
            return Task.Types.SaveEmail;
        }
    }
}
