/*
 * Records what kind of mail was sent about a processed e-mail, why it was sent and to whom, and
 * turns that reason into display text from SharedGlobalStrings. The instance method passes its
 * stored NotificationType to the static switch, so code without an instance gets the same text.
 */
using System.Collections.Generic;

namespace CysaVik
{
    /// <summary>
    /// Describes a mail sent about a processed e-mail: a notification, an automatic reply, a
    /// forward or a redirect, and the addresses it went to.
    /// </summary>
    public class TaskDataNotify : TaskData
    {
        public enum Types
        {
            Notify,
            Reply,
            Forward,
            Redirect
        }

        public enum NotificationTypes
        {
            Success,
            Error,
            NoMatch,
            AttachmentIsMissing,
            AttachmentCountIsIncorrect
        }

        public Types Type { get; set; }
        public NotificationTypes NotificationType { get; set; }
        /// <summary>
        /// Starts as an empty list, so recipients can be added without a null check.
        /// </summary>
        public List<string> Recipients { get; set; } = new List<string>();

        public string GetNotificationDescription()
        {
            return GetNotificationDescription(NotificationType);
        }

        /// <summary>
        /// Any value outside the five named members, such as one cast from an integer, falls to the
        /// default branch and yields an empty string instead of throwing.
        /// </summary>
        public static string GetNotificationDescription(NotificationTypes notificationType)
        {
            switch (notificationType)
            {
                case NotificationTypes.Success:
                    return SharedGlobalStrings.ErfolgreicheVerarbeitung;
                case NotificationTypes.Error:
                    return SharedGlobalStrings.Fehler;
                case NotificationTypes.NoMatch:
                    return SharedGlobalStrings.KeinTreffer;
                case NotificationTypes.AttachmentIsMissing:
                    return SharedGlobalStrings.NachrichtEnthältKeineAnhänge;
                case NotificationTypes.AttachmentCountIsIncorrect:
                    return SharedGlobalStrings.AnzahlDerAnhängeStimmtNichtMitVorgabeÜberein;
                default:
                    return "";
            }
        }
    }
}
