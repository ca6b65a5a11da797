using System;
using CysaVik;
using CysaVik.Classes;

namespace CysaVik
{
    /// <summary>
    /// Describes data for a move task.
    /// </summary>
    public class TaskDataMove : TaskData
    {
        #region Properties,enums

        /// <summary>
        /// The path where a task will finish.
        /// </summary>
        public String Destination { get; set; } = "";
        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Initializes a new instance of the TaskDataMove class.
        /// </summary>
        public TaskDataMove()
        {
        }

        #endregion
    }
}
