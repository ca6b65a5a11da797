/*
 * Holds the settings of a program that a save task starts, starts it through a ProcessStartInfo,
 * and exports those settings as profile CSV values. ExecuteRunProgram and
 * ExecuteSubsequentlyRunProgram both go through StartProgram. They differ only in where a failure
 * is recorded: on the task data and in the error log, or in the error log alone.
 * AddValuesForCSVExport writes only the properties that differ from a fresh instance, under keys
 * chosen by the task type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CysaVik.Classes;
using CysaVik.Classes.CSV;

namespace CysaVik
{
    /// <summary>
    /// A program a save task starts after storing: per stored file, or with RunOnlyOnce once per
    /// processing run (the processor queues it and calls ExecuteSubsequentlyRunProgram).
    /// </summary>
    public class ExecutionManager
    {
        public bool RunProgram { get; set; }
        public string ProgramFilename { get; set; } = "";
        public string ProgramParameter { get; set; } = "";
        public bool ProgramHidden { get; set; }
        public bool RunOnlyOnce { get; set; }

        /// <summary>
        /// Starts the program for one stored file and records the outcome on taskData.
        /// </summary>
        public void ExecuteRunProgram(TaskDataFurtherProcess taskData)
        {
            try
            {
                // Success only means the process was started; StartProgram does not wait for it,
                // so the program's exit code and any later failure are never seen here.
                StartProgram();
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
            }
            catch (Exception ex)
            {
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ProgramFilename));
            }
        }

        /// <summary>
        /// Starts the program once after the run; errors are only logged.
        /// </summary>
        public void ExecuteSubsequentlyRunProgram()
        {
            try
            {
                StartProgram();
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ProgramFilename));
            }
        }

        /// <summary>
        /// Starts without waiting for the program to end; hidden runs get no window.
        /// </summary>
        private void StartProgram()
        {
            // With UseShellExecute = false, ProgramFilename is started directly, so it must name
            // an executable rather than a document opened by file association; a null
            // ProgramParameter becomes an empty argument string.
            var startInfo = new ProcessStartInfo(ProgramFilename, ProgramParameter ?? "")
            {
                UseShellExecute = false,
                CreateNoWindow = ProgramHidden,
                WindowStyle = ProgramHidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
            };
            // Disposing releases only this process's handle to the started program, which keeps
            // running; the null check covers Process.Start returning no Process object.
            Process.Start(startInfo)?.Dispose();
        }

        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues, Task.Types taskType)
        {
            var attachments = taskType == Task.Types.SaveAttachment;
            // Only SaveAttachment and SaveEmail tasks have their own column keys; any other task
            // type exports nothing.
            if (!attachments && taskType != Task.Types.SaveEmail)
                return;
            var defaults = new ExecutionManager();
            // A fresh instance gives the defaults false, "", "", false, false; e.g. RunProgram
            // true with ProgramFilename "x.exe" adds exactly two entries. Dictionary.Add throws on
            // a key already present, so a dictionary takes these values once per task type.
            if (!RunProgram.Equals(defaults.RunProgram))
                dictValues.Add(attachments ? ColumnInfo.ProfileProperties.TaskSaveAttachmentsExecutionRunProgram : ColumnInfo.ProfileProperties.TaskSaveEmailsExecutionRunProgram, Importer.GetBoolAsString(RunProgram));
            if (!string.Equals(ProgramFilename, defaults.ProgramFilename))
                dictValues.Add(attachments ? ColumnInfo.ProfileProperties.TaskSaveAttachmentsExecutionProgramFilename : ColumnInfo.ProfileProperties.TaskSaveEmailsExecutionProgramFilename, ProgramFilename);
            if (!string.Equals(ProgramParameter, defaults.ProgramParameter))
                dictValues.Add(attachments ? ColumnInfo.ProfileProperties.TaskSaveAttachmentsExecutionProgramParameter : ColumnInfo.ProfileProperties.TaskSaveEmailsExecutionProgramParameter, ProgramParameter);
            if (!ProgramHidden.Equals(defaults.ProgramHidden))
                dictValues.Add(attachments ? ColumnInfo.ProfileProperties.TaskSaveAttachmentsExecutionProgramHidden : ColumnInfo.ProfileProperties.TaskSaveEmailsExecutionProgramHidden, Importer.GetBoolAsString(ProgramHidden));
            if (!RunOnlyOnce.Equals(defaults.RunOnlyOnce))
                dictValues.Add(attachments ? ColumnInfo.ProfileProperties.TaskSaveAttachmentsExecutionRunOnlyOnce : ColumnInfo.ProfileProperties.TaskSaveEmailsExecutionRunOnlyOnce, Importer.GetBoolAsString(RunOnlyOnce));
        }
    }
}
