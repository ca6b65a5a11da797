namespace IXDEVOProcessor.Classes
{
    /// <summary>
    /// Base of the processor's task executors (save attachments, save emails, print, confirm,
    /// pseudo processing): they all work on the data of the current processing run.
    /// </summary>
    public abstract class Task
    {
        protected readonly ProcessData _processData;

        protected Task(ProcessData processData)
        {
            _processData = processData;
        }
    }
}
