/*
 * Keeps the processed items for one process type in its own JSON file under the app data path,
 * with Regular items in one file and every other type in the other. Load reads the file, drops
 * items older than the configured safekeeping period and upgrades items that still carry the
 * initial profile marker; Save sorts newest first before writing. Clear hides every item in both
 * files by loading, flagging and saving each in turn.
 */
using System.Collections.Generic;
using System.Linq;

namespace SyreTo
{
    [System.Serializable]
    public class ProcessedItems
    {
        private const string cFileNameR = "ProcessedItemsR.json";
        private const string cFileNameS = "ProcessedItemsS.json";

        public List<ProcessedItem> Items { get; set; }

        private static string GetStoragePath(ProcessedItem.ItemProcessType processType)
        {
            // Any type other than Regular maps to the S file.
            return AppData.GetAppDataPath(processType == ProcessedItem.ItemProcessType.Regular ? cFileNameR : cFileNameS);
        }

        public ProcessedItems(ProcessedItem.ItemProcessType processType)
        {
            Items = new List<ProcessedItem>();
        }

        public void Add(ProcessedItem processedItem)
        {
            Items.Add(processedItem);
        }

        public static ProcessedItems Load(bool showErrorMsg, ProcessedItem.ItemProcessType processType)
        {
            // When loading fails, the null check on return supplies an empty list instead.
            if (new Serializer(GetStoragePath(processType)).Load(out ProcessedItems items))
            {
                // Keeps only items processed strictly later than now minus the safekeeping period.
                // For example, with a period of 30 days, an item processed 31 days ago is dropped.
                // The filtering is done in memory, so the file shrinks only on the next Save.
                items.Items = items.Items.Where(i => i.ProcessedDate > System.DateTime.Now.AddDays(-Options.Instance.Log.SafekeepingPeriod)).ToList();

                foreach (ProcessedItem item in items.Items)
                {
                    // ProcessedItem version 1.3 and lower do not have additional information
                    if (item.ProfileId == ProcessedItem.cProfileIdV1)
                    {
                        // Adopt information defacto from single task
                        item.ProfileId = item.GetProfileId();
                        // An item with no tasks gets cProfileIdV1 back from GetProfileId, so it
                        // passes through this branch again on every load, with no change.
                        item.ProfileName = item.GetProfileName();

                        // Old items only contain SaveTasks, so only located in that list
                        foreach (TaskDataSaveEmails task in item.DataListSaveEmails.Where(t => t.ExecutionStatus != TaskData.TaskExecutionStatus.None))
                        {
                            // Each save task that was executed gets one further-process entry.
                            // Success maps to Success and any other executed status maps to Error.
                            // Added entries go to the last list, so they do not change which task
                            // the profile lookups above treat as first.
                            item.AddTaskData(new TaskDataFurtherProcess()
                            {
                                Target = TaskDataFurtherProcess.FurtherProcessTargets.Email,
                                ProcessStatus = (task.ExecutionStatus == TaskData.TaskExecutionStatus.Success) ? TaskData.TaskProcessStatus.Success : TaskData.TaskProcessStatus.Error,
                                FullPath = task.FullPath
                            });
                        }

                        foreach (TaskDataSaveAttachments task in item.DataListSaveAttachments.Where(t => t.ExecutionStatus != TaskData.TaskExecutionStatus.None))
                        {
                            item.AddTaskData(new TaskDataFurtherProcess()
                            {
                                Target = TaskDataFurtherProcess.FurtherProcessTargets.Attachment,
                                ProcessStatus = (task.ExecutionStatus == TaskData.TaskExecutionStatus.Success) ? TaskData.TaskProcessStatus.Success : TaskData.TaskProcessStatus.Error,
                                FullPath = task.FullPath
                            });
                        }
                    }
                }
            }

            // Also covers a file that deserializes to null.
            return items ?? new ProcessedItems(processType);
        }

        public void Save(ProcessedItem.ItemProcessType processType)
        {
            // Sorts newest processed first, and on equal processed dates newest received first,
            // then writes the whole object to the file for the given type.
            Items = Items.OrderByDescending(p => p.ProcessedDate).ThenByDescending(p => p.ReceivedDate).ToList();
            new Serializer(GetStoragePath(processType)).Save(this);
        }

        public static void Clear()
        {
            // Normal process

            ProcessedItems items = Load(false, ProcessedItem.ItemProcessType.Regular);
            // Items are hidden rather than removed, so they stay in the file until the safekeeping
            // filter in Load drops them.
            items.Items.ForEach(i => i.Visible = false);
            items.Save(ProcessedItem.ItemProcessType.Regular);

            // Subsequent process

            ProcessedItems subsequentItems = Load(false, ProcessedItem.ItemProcessType.Subsequent);
            subsequentItems.Items.ForEach(i => i.Visible = false);
            subsequentItems.Save(ProcessedItem.ItemProcessType.Subsequent);
        }
    }
}
