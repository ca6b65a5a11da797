/*
 * Holds catch-up settings: the chosen profiles, an optional date window and flags. Load and Save
 * keep them in a JSON file in the app data folder, while the progress fields stay in memory only.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CysaVik
{
    public class CatchUpInfo
    {
        public const string cFileName = "CatchUpInfo.json";

        public List<int> ProfileIDs { get; set; }
        public bool LimitPeriod { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public bool IgnorePreviouslySuccessfullyProcessedItems { get; set; }
        public bool IgnoreItemsWithPreviousErrors { get; set; }
        public bool SendAutoReplies { get; set; }
        public bool SendNotifications { get; set; }

        /// <summary>
        /// JsonIgnore tells Newtonsoft.Json to skip these runtime progress fields when serializing.
        /// </summary>
        [JsonIgnore]
        public DateTime ProcessedDate { get; set; }

        [JsonIgnore]
        public int ProgressValue { get; set; }

        [JsonIgnore]
        public int TotalCount { get; set; }

        /// <summary>
        /// Both bounds are inclusive, and with LimitPeriod off every date passes; a DateTo at
        /// midnight excludes later times on that day.
        /// </summary>
        public bool IsValidDate(DateTime date)
        {
            bool result = true;
            if (LimitPeriod)
            {
                result = (date >= DateFrom && date <= DateTo);
            }
            return result;
        }

        public static CatchUpInfo Load()
        {
            new Serializer(AppData.GetAppDataPath(cFileName)).Load<CatchUpInfo>(out var instance);

            // A fresh default has ProfileIDs null, as that property has no initializer.
            return instance ?? new CatchUpInfo();
        }

        public void Save()
        {
            new Serializer(AppData.GetAppDataPath(cFileName)).Save(this);
        }
    }
}
