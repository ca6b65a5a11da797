namespace CysaVik
{
    /// <summary>
    /// Describes data for a confirm task: the link that was clicked.
    /// </summary>
    public class TaskDataConfirm : TaskData
    {
        public string Link { get; set; } = "";

        public override Task.Types GetTaskType()
        {
            return Task.Types.Confirm;
        }
    }
}
