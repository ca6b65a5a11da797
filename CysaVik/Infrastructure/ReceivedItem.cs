using System;

namespace CysaVik
{
    /// <summary>
    /// A mail the watcher found in a profile's folder and hands to the processor.
    /// </summary>
    [Serializable]
    public class ReceivedItem
    {
        public string FolderPath { get; set; }
        public string EntryId { get; set; }
        public string FaultyEntryId { get; set; }
        public string StoreId { get; set; }
        public string MessageId { get; set; }
        public DateTime ReceivedDate { get; set; }
        public DateTime DetectedDate { get; set; }
    }
}
