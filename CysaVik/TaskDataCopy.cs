namespace CysaVik
{
    /// <summary>
    /// Describes data for a copy task: the folder the copy of the e-mail was put in.
    /// </summary>
    public class TaskDataCopy : TaskData
    {
        public string Destination { get; set; } = "";
    }
}
