/*
 * Adds nothing to TaskData, so it differs from it only by its type.
 */
namespace CysaVik.Classes
{
    public class TaskDataPseudoProcessing : TaskData
    {
    }
}
