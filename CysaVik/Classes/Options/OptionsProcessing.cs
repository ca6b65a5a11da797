/*
 * Processing settings: check intervals, error and malfunction handling, pauses, a weekday and time
 * window, and file output choices. No property has an initializer and there is no constructor, so
 * a new instance has zero intervals and pauses, false flags, a null ProcessWeekdays,
 * DateTime.MinValue for ProcessFrom and ProcessTo, and the first member of each enum.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CysaVik.Classes.Options
{
    public class OptionsProcessing
    {
        public static readonly DateTime cDateForLimitProcessingWindow = new DateTime(2000, 1, 1, 0, 0, 0); 

        public enum FileDates
        {
            CurrentDate,
            ReceiptDate
        }

        public enum ConfirmationMethods
        {
            ViaBrowser,
            ViaWebRequest,
        }

        public int QuickCheckInterval { get; set; }     // Sekunden
        public int FullCheckInterval { get; set; }      // Sekunden

        public bool UseExtraThread { get; set; }
        public bool LogErrors { get; set; }
        public bool ShowMessages { get; set; }
        public bool ReportMalfunction { get; set; }
        public int MalfunctionMinutes { get; set; }     // Minuten
        public bool CheckMessageID { get; set; }

        public string RecipientsOnMalfunction { get; set; }

        public int PauseBetweenWordProcessingSteps { get; set; } // Millisekunden
        public int PauseUntilProcessingNextMessage { get; set; } // Millisekunden

        public bool LimitProcessingWindow { get; set; }
        /// <summary>
        /// Because this is a set, each weekday is either in or out; it stays null until something
        /// assigns it.
        /// </summary>
        public HashSet<DayOfWeek> ProcessWeekdays { get; set; }
        public DateTime ProcessFrom { get; set; }
        public DateTime ProcessTo { get; set; }

        public FileDates FileDateToUse { get; set; }
        public bool EmbedImagesInHTMLFiles { get; set; }
        public bool UseArialForPDFFiles { get; set; }
        public ConfirmationMethods ConfirmationMethod { get; set; }
    }
}
