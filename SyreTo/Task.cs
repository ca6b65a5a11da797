/*
 * Base of the task settings classes, holding Active (false for new tasks) and the Types enum.
 * GetTaskTypeAsString maps each type to a SharedGlobalStringsV1 display text, with None or any
 * unlisted value giving an empty string.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Printing;
using Microsoft.Office.Interop.Outlook;

namespace SyreTo
{
    public class Task
    {
        public enum Types
        {
            None,
            SaveAttachment,
            SaveEmail,
            Print
        }

        public Boolean Active { get; set; }

        public Task()
        {
            this.Active = false;
        }

        public static string GetTaskTypeAsString(Task.Types type)
        {
            switch (type)
            {
                case Types.SaveAttachment:
                    return SharedGlobalStringsV1.AnhaengeSpeichern;
                case Types.SaveEmail:
                    return SharedGlobalStringsV1.NachrichtSpeichern;
                case Types.Print:
                    return SharedGlobalStringsV1.Drucken;
                default:
                    return "";
            }
        }
    }
}
