using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace CysaVik
{
    /// <summary>
    /// Reads the value of a mail placeholder from a MailWrapper. Each EmailProperty is written
    /// "&lt;Name&gt;"; "&lt;Name{a,b}&gt;" takes b characters from position a (1-based, counted
    /// from the left, for the ...PartR properties from the right; an empty a means 1, an empty b
    /// the rest); "&lt;ParentFolderNameOfLevel{n}&gt;" is the folder n levels up (1 = the mail's
    /// folder). A subject regex is written "&lt;RegexSubject&gt;pattern&lt;RegexEnd&gt;" (see
    /// PlaceholderReplacer and StorageManager.GetStorageManagers).
    /// </summary>
    public class PropertyReader
    {
        public enum EmailProperty
        {
            SenderName,
            SenderNameInitials,
            SenderAddress,
            SenderDomain,
            RecipientName,
            RecipientNameInitials,
            RecipientAddress,
            RecipientDomain,
            Subject,
            SubjectPartL,
            SubjectPartR,
            FileName,
            FileNamePartL,
            FileNamePartR,
            EmailDate,
            EmailTime,
            EmailYear,
            EmailMonth,
            EmailMonthName,
            EmailMonthNameAbbreviated,
            EmailDay,
            EmailHour,
            EmailMinute,
            EmailSecond,
            PriorEmailMonth,
            PriorEmailMonthName,
            PriorEmailMonthNameAbbreviated,
            PriorEmailDay,
            TodaysDate,
            TodaysYear,
            TodaysMonth,
            TodaysDay,
            ParentFolderName,
            ParentFolderNameOfLevel,
            ParentFolderPath
        }

        /// <summary>
        /// RegexSubject: each distinct match of the pattern on the subject gives its own storage
        /// target (subfolders). RegexMatchSubject: the groups of the matches replace $R{n}G{g} and
        /// $g in the text itself.
        /// </summary>
        public enum EmailRegexProperty
        {
            RegexSubject,
            RegexMatchSubject
        }

        private readonly bool _includePriorEmailMonth;
        private readonly bool _includePriorEmailDay;

        public PropertyReader() { }

        /// <summary>
        /// When the template uses a prior month (or prior day) placeholder, the year (and month)
        /// placeholders of the mail's date follow that prior month (day): a mail of 1 January 2025
        /// gives "&lt;EmailYear&gt;\&lt;PriorEmailMonth&gt;" = "2024\12".
        /// </summary>
        public PropertyReader(bool includePriorEmailMonth, bool includePriorEmailDay)
        {
            _includePriorEmailMonth = includePriorEmailMonth;
            _includePriorEmailDay = includePriorEmailDay;
        }

        public static string GetFullEmailRegexProperty(EmailRegexProperty property)
        {
            return "<" + property + ">";
        }

        public static string GetRegexEndProperty()
        {
            return "<RegexEnd>";
        }

        /// <summary>
        /// The value of the placeholder; groups are those of a "{a,b}" or "{n}" match (group 2 and
        /// 3), null for the plain form. Never null.
        /// </summary>
        public string GetPropertyValue(MailWrapper wrapper, EmailProperty property, GroupCollection groups = null)
        {
            DateTime received = wrapper.EmailReceivedDate;
            DateTime priorDay = received == DateTime.MinValue ? received : received.AddDays(-1);
            DateTime priorMonth = received == DateTime.MinValue ? received : received.AddMonths(-1);
            DateTime yearDate = _includePriorEmailDay ? priorDay : _includePriorEmailMonth ? priorMonth : received;
            DateTime monthDate = _includePriorEmailDay ? priorDay : received;

            if (property == EmailProperty.ParentFolderNameOfLevel)
            {
                int level = groups != null && groups.Count > 2 && int.TryParse(groups[2].Value, out int n) ? n : 1;
                return wrapper.ParentFolderNames.TryGetValue(level, out string name) ? name ?? "" : "";
            }

            string value;
            switch (property)
            {
                case EmailProperty.SenderName: value = wrapper.SenderName; break;
                case EmailProperty.SenderNameInitials: value = wrapper.SenderNameInitials; break;
                case EmailProperty.SenderAddress: value = wrapper.SenderAddress; break;
                case EmailProperty.SenderDomain: value = wrapper.SenderDomain; break;
                case EmailProperty.RecipientName: value = wrapper.RecipientName; break;
                case EmailProperty.RecipientNameInitials: value = wrapper.RecipientNameInitials; break;
                case EmailProperty.RecipientAddress: value = wrapper.RecipientAddress; break;
                case EmailProperty.RecipientDomain: value = wrapper.RecipientDomain; break;
                case EmailProperty.Subject: case EmailProperty.SubjectPartL: case EmailProperty.SubjectPartR: value = wrapper.Subject; break;
                case EmailProperty.FileName: case EmailProperty.FileNamePartL: case EmailProperty.FileNamePartR: value = wrapper.FileName; break;
                case EmailProperty.EmailDate: value = received.ToString("yyyy-MM-dd"); break;
                case EmailProperty.EmailTime: value = received.ToString("HH-mm-ss"); break;
                case EmailProperty.EmailYear: value = yearDate.ToString("yyyy"); break;
                case EmailProperty.EmailMonth: value = monthDate.ToString("MM"); break;
                case EmailProperty.EmailMonthName: value = monthDate.ToString("MMMM"); break;
                case EmailProperty.EmailMonthNameAbbreviated: value = monthDate.ToString("MMM"); break;
                case EmailProperty.EmailDay: value = received.ToString("dd"); break;
                case EmailProperty.EmailHour: value = received.ToString("HH"); break;
                case EmailProperty.EmailMinute: value = received.ToString("mm"); break;
                case EmailProperty.EmailSecond: value = received.ToString("ss"); break;
                case EmailProperty.PriorEmailMonth: value = priorMonth.ToString("MM"); break;
                case EmailProperty.PriorEmailMonthName: value = priorMonth.ToString("MMMM"); break;
                case EmailProperty.PriorEmailMonthNameAbbreviated: value = priorMonth.ToString("MMM"); break;
                case EmailProperty.PriorEmailDay: value = priorDay.ToString("dd"); break;
                case EmailProperty.TodaysDate: value = wrapper.TodaysDate.ToString("yyyy-MM-dd"); break;
                case EmailProperty.TodaysYear: value = wrapper.TodaysDate.ToString("yyyy"); break;
                case EmailProperty.TodaysMonth: value = wrapper.TodaysDate.ToString("MM"); break;
                case EmailProperty.TodaysDay: value = wrapper.TodaysDate.ToString("dd"); break;
                case EmailProperty.ParentFolderName: value = wrapper.ParentFolderNames.TryGetValue(1, out string folder) ? folder : ""; break;
                case EmailProperty.ParentFolderPath: value = string.Join(@"\", wrapper.ParentFolderNames.OrderByDescending(f => f.Key).Select(f => f.Value)); break;
                default: value = ""; break;
            }
            value = value ?? "";

            if (groups != null && groups.Count > 3)
            {
                bool fromRight = property == EmailProperty.SubjectPartR || property == EmailProperty.FileNamePartR;
                value = GetPart(value, groups[2].Value, groups[3].Value, fromRight);
            }
            return value;
        }

        /// <summary>
        /// length characters from the 1-based position start; from the right, position 1 is the
        /// last character and the part ends there: "Invoice 42"{1,2} from the right gives "42".
        /// </summary>
        private static string GetPart(string value, string start, string length, bool fromRight)
        {
            int startIndex = int.TryParse(start, out int s) && s > 1 ? s - 1 : 0;
            if (startIndex >= value.Length) return "";
            int count = int.TryParse(length, out int l) ? Math.Min(Math.Max(l, 0), value.Length - startIndex) : value.Length - startIndex;
            return fromRight ? value.Substring(value.Length - startIndex - count, count) : value.Substring(startIndex, count);
        }
    }
}
