/*
 * Holds one profile's settings: folders, filter, notification, email handling and the three task
 * configurations, with defaults set in the constructor. It also renders which save and print tasks
 * are active as a short label.
 */
using System;
using System.Drawing;

namespace SyreTo
{
    public class Profile
    {
        public int Id { get; set; }
        public bool Active { get; set; }
        public ProfileStatus Status { get; set; }
        public DateTime CreationTime { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public Color Color { get; set; }
        public bool ShowColor { get; set; }
        public FolderManager FolderManager { get; set; }
        public Filter Filter { get; set; }
        public Classes.Notification Notification { get; set; }
        public Classes.EmailManager EmailManager { get; set; }
        public TaskSaveAttachments TaskSaveAttachments { get; set; }
        public TaskSaveEmails TaskSaveEmails { get; set; }
        public TaskPrint TaskPrint { get; set; }
        public DateTime LastApplicationTime { get; set; }
        public Task.Types TaskType { get; set; }
        private static System.Random _random = new System.Random();

        public Profile()
        {
            Active = true;
            Status = new ProfileStatus();
            // Starts at DateTime.MinValue rather than the current time; the constructor records no
            // creation moment itself.
            CreationTime = DateTime.MinValue;
            Name = SharedGlobalStringsV1.NeuesProfil;
            FolderManager = new FolderManager();
            Filter = new Filter();
            Notification = new Classes.Notification();
            EmailManager = new Classes.EmailManager();
            ShowColor = false;
            Color = Color.LightSkyBlue;
            TaskSaveAttachments = new TaskSaveAttachments();
            TaskSaveEmails = new TaskSaveEmails();
            TaskPrint = new TaskPrint();
            LastApplicationTime = DateTime.MinValue;
            TaskType = Task.Types.None;
        }

        /// <summary>
        /// Builds up to two groups, email and attachments, each present only if one of its tasks is
        /// active. Within a group, 🖫 marks saving and 🖶 marks printing, and printing counts only
        /// when TaskPrint is active and the matching flag is set. For example, active email saving
        /// plus printing of attachments gives Email + ": 🖫 " + Anhänge + ": 🖶 ". The result is ""
        /// when nothing is active.
        /// </summary>
        public string GetTaskTypeAsString()
        {
            string descriptionString = "";

            if (TaskSaveEmails.Active || (TaskPrint.Active && TaskPrint.PrintMessage))
            {
                descriptionString += SharedGlobalStringsV1.Email + ": ";
                descriptionString += TaskSaveEmails.Active ? "🖫 " : "";
                descriptionString += TaskPrint.Active && TaskPrint.PrintMessage ? "🖶 " : "";
            }
            if (TaskSaveAttachments.Active || (TaskPrint.Active && TaskPrint.PrintAttachments))
            {
                descriptionString += SharedGlobalStringsV1.Anhänge + ": ";
                descriptionString += TaskSaveAttachments.Active ? "🖫 " : "";
                descriptionString += TaskPrint.Active && TaskPrint.PrintAttachments ? "🖶 " : "";
            }

            return descriptionString;
        }
    }
}
