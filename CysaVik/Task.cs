/*
 * Base for a profile's task settings, holding only an Active flag that is false after
 * construction, plus a lookup from task type to localized display name.
 */
namespace CysaVik
{
    public class Task
    {
        public bool Active { get; set; }

        public Task()
        {
            Active = false;
        }

        /// <summary>
        /// None, PseudoProcessing and any value outside the enum all return an empty string.
        /// </summary>
        public static string GetTaskTypeAsString(Types type)
        {
            switch (type)
            {
                case Types.SaveAttachment:
                    return SharedGlobalStrings.AnhaengeSpeichern;
                case Types.SaveEmail:
                    return SharedGlobalStrings.NachrichtSpeichern;
                case Types.Print:
                    return SharedGlobalStrings.Drucken;
                case Types.Confirm:
                    return SharedGlobalStrings.BestätigungslinkAnklicken;
                case Types.None:
                    return "";
                case Types.PseudoProcessing:
                    return "";
            }

            return "";
        }

        public enum Types
        {
            None,
            SaveAttachment,
            SaveEmail,
            Print,
            Confirm,
            PseudoProcessing
        }
    }
}
