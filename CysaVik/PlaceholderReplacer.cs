/*
 * Fills text templates with values taken from a mail. Each EmailProperty is written "<Name>", and
 * PropertyReader supplies its value. Indexed forms "<ParentFolderNameOfLevel{n}>" and
 * "<Name{a,b}>" are then resolved by passing the regex groups to PropertyReader. Regex blocks can
 * optionally be run against the subject. Subject values can be stripped of configured prefixes
 * before insertion. GetContentPlaceholdersReplaced is an independent literal substitution.
 */
using CysaVik;
using CysaVik.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CysaVik
{
    public class PlaceholderReplacer
    {

        /// <summary>
        /// Pairs apply in list order, each replacing every occurrence, and later pairs see earlier
        /// results: [("&lt;a&gt;","&lt;b&gt;"),("&lt;b&gt;","x")] turns "&lt;a&gt;" into "x". A
        /// null list returns the input unchanged.
        /// </summary>
        public static string GetContentPlaceholdersReplaced(string stringWithPlaceholders, List<(string, string)> contentPlaceholders)
        {
            if (contentPlaceholders != null)
            {
                contentPlaceholders.ForEach(c =>
                {
                    stringWithPlaceholders = stringWithPlaceholders.Replace(c.Item1, c.Item2);
                });
            }

            return stringWithPlaceholders;
        }

        public static string GetEmailPropertiesReplaced(string stringWithPlaceholders, MailWrapper wrapper, bool ensureCleanedUpSubject, bool replaceSubjectRegex)
        {
            string ret = stringWithPlaceholders;

            // The prior-month and prior-day flags are computed on the original template, so
            // PropertyReader is only asked to prepare those values when such a placeholder is
            // present.
            bool includePriorEmailMonth = new List<PropertyReader.EmailProperty> { PropertyReader.EmailProperty.PriorEmailMonth,
                                                                                   PropertyReader.EmailProperty.PriorEmailMonthName,
                                                                                   PropertyReader.EmailProperty.PriorEmailMonthNameAbbreviated }.Any(p => stringWithPlaceholders.Contains($"<{p}>"));

            bool includePriorEmailDay = new List<PropertyReader.EmailProperty> { PropertyReader.EmailProperty.PriorEmailDay }.Any(p => stringWithPlaceholders.Contains($"<{p}>"));

            var propertyReader = new PropertyReader(includePriorEmailMonth, includePriorEmailDay);

            // Every enum value is looked up and replaced, even when its placeholder is absent.
            foreach (PropertyReader.EmailProperty emailProperty in Enum.GetValues(typeof(PropertyReader.EmailProperty)))
            {
                var placeHolder = "<" + emailProperty.ToString() + ">";
                string propertyValue = propertyReader.GetPropertyValue(wrapper, emailProperty, null);

                if (ensureCleanedUpSubject)
                {
                    propertyValue = EnsureCleanedUpSubject(emailProperty, propertyValue);
                }

                ret = ret.Replace(placeHolder, propertyValue);
            }

            bool stringChanged = false;

            // Each pass replaces the first match and every identical copy, and repeats until none
            // remain. For "<ParentFolderNameOfLevel{2}>", group 1 is the whole token and group 2
            // is "2"; the digits may be empty.
            do
            {
                stringChanged = false;

                var regex = new Regex(@"(<" + PropertyReader.EmailProperty.ParentFolderNameOfLevel.ToString() + @"\{(\d*)\}>)");
                Match match = regex.Match(ret);

                if (match.Success)
                {
                    var matchedPlaceholder = match.Groups[0].Value;
                    string propertyValue = propertyReader.GetPropertyValue(wrapper, PropertyReader.EmailProperty.ParentFolderNameOfLevel, match.Groups);

                    if (ensureCleanedUpSubject)
                    {
                        propertyValue = EnsureCleanedUpSubject(PropertyReader.EmailProperty.ParentFolderNameOfLevel, propertyValue);
                    }

                    ret = ret.Replace(matchedPlaceholder, propertyValue);

                    stringChanged = true;
                }

            } while (stringChanged);

            // A pass tries each property once with the two-number form and repeats while any pass
            // replaced something. For "<Subject{0,5}>", groups 2 and 3 hold "0" and "5", and
            // PropertyReader decides their meaning.
            do
            {
                stringChanged = false;

                foreach (PropertyReader.EmailProperty ep in Enum.GetValues(typeof(PropertyReader.EmailProperty)))
                {
                    var regex = new Regex(@"(<" + ep.ToString() + @"\{(\d*),(\d*)\}>)");
                    Match match = regex.Match(ret);

                    if (match.Success)
                    {
                        var matchedPlaceholder = match.Groups[0].Value;
                        string propertyValue = propertyReader.GetPropertyValue(wrapper, ep, match.Groups);

                        if (ensureCleanedUpSubject)
                        {
                            propertyValue = EnsureCleanedUpSubject(ep, propertyValue);
                        }

                        ret = ret.Replace(matchedPlaceholder, propertyValue);

                        stringChanged = true;
                    }
                }
            } while (stringChanged);

            // This runs last, so a regex block's pattern text has already had ordinary
            // placeholders filled in.
            if (replaceSubjectRegex)
            {
                ret = GetSubjectRegexReplaced(ret, wrapper);
            }

            return ret;
        }

        /// <summary>
        /// A block runs from the earliest regex start marker to the next end marker, or to the end
        /// of the string. The markers are stripped and the rest becomes the pattern matched against
        /// the subject. The loop also stops when a pass leaves the string unchanged, which ends it
        /// for blocks that are never removed.
        /// </summary>
        private static string GetSubjectRegexReplaced(string stringWithPlaceholders, MailWrapper mailWrapper)
        {
            List<PropertyReader.EmailRegexProperty> GetEmailRegexProperties()
            {
                return Enum.GetValues(typeof(PropertyReader.EmailRegexProperty)).Cast<PropertyReader.EmailRegexProperty>().ToList();
            }

            bool GetStringContainsRegex(string text)
            {
                return GetEmailRegexProperties().Any(p => text.Contains(PropertyReader.GetFullEmailRegexProperty(p)));
            }

            var regexCounter = 1;
            string compareString = "";

            while (GetStringContainsRegex(stringWithPlaceholders) && compareString != stringWithPlaceholders)
            {
                compareString = stringWithPlaceholders;

                //suche den nächsten im String vorkommenden Regex-Placeholder
                (PropertyReader.EmailRegexProperty property, int position) = GetEmailRegexProperties().Select(p => (p, stringWithPlaceholders.IndexOf(PropertyReader.GetFullEmailRegexProperty(p))))
                                                                                                     .Where(v => v.Item2 > -1)
                                                                                                     .OrderBy(v => v.Item2)
                                                                                                     .First();

                var startPosition = position;
                // The end marker is searched from the start marker on; without one the block runs
                // to the end of the string.
                var endPosition = stringWithPlaceholders.IndexOf(PropertyReader.GetRegexEndProperty(), startPosition);
                endPosition = endPosition < 0 ? stringWithPlaceholders.Length : endPosition + PropertyReader.GetRegexEndProperty().Length;

                string fullRegexPlaceholder = stringWithPlaceholders.Substring(startPosition, endPosition - startPosition);

                var regex = new Regex(fullRegexPlaceholder.Replace(PropertyReader.GetFullEmailRegexProperty(property), "")
                                                          .Replace(PropertyReader.GetRegexEndProperty(), ""));

                // The block text is used as a pattern directly; if it is not a valid regex, the
                // Regex constructor throws.
                MatchCollection matches = regex.Matches(mailWrapper.Subject);

                // Only RegexMatchSubject consumes its block. Other regex properties leave the
                // string unchanged, so the compareString check ends the loop.
                if (property == PropertyReader.EmailRegexProperty.RegexMatchSubject)
                {
                    var processedMatches = new System.Collections.Generic.HashSet<string>();

                    foreach (Match match in matches)
                    {
                        // Repeated match values are skipped, so regexCounter numbers distinct
                        // matches and the n-th distinct match fills $R{n}G{k}.
                        if (!processedMatches.Contains(match.Value))
                        {
                            // A pattern without groups yields only group 0, which residual shifts
                            // to number 1. With groups, group 0 is skipped and groups keep their
                            // numbers. For "(\d+)-(\d+)" on "12-34", $R1G1 is "12" and $R1G2 is
                            // "34", and so are $1 and $2. For "\d+", the whole match fills $R1G1
                            // and $1.
                            var groupProgressionStart = match.Groups.Count == 1 ? 0 : 1;
                            var residual = match.Groups.Count == 1 ? 1 : 0;

                            for (var groupCnt = groupProgressionStart; groupCnt < match.Groups.Count; groupCnt++)
                            {
                                string groupValue = match.Groups[groupCnt].Value.Trim();

                                var placeholder = string.Format("$R{0}G{1}", regexCounter, groupCnt + residual);
                                stringWithPlaceholders = stringWithPlaceholders.Replace(placeholder, groupValue);

                                // Because the plain $n token is gone after its first replacement,
                                // only the first distinct match fills it.
                                placeholder = string.Format($"${groupCnt + residual}");
                                stringWithPlaceholders = stringWithPlaceholders.Replace(placeholder, groupValue);
                            }

                            // The block is removed after the first distinct match; later matches
                            // still fill their $R{n} tokens elsewhere in the string.
                            stringWithPlaceholders = stringWithPlaceholders.Replace(fullRegexPlaceholder, "");

                            regexCounter++;

                            processedMatches.Add(match.Value);
                        }
                    }
                }
            }

            return stringWithPlaceholders;
        }

        /// <summary>
        /// Only Subject, SubjectPartL and SubjectPartR are changed, and only when the option is on.
        /// Colons in the configured prefixes become '_' before comparing. Prefixes are stripped
        /// case-insensitively, each followed by TrimStart, until a pass removes none: with
        /// "RE:;FW:", "RE_ FW_ Hello" becomes "FW_ Hello" and then "Hello".
        /// </summary>
        private static string EnsureCleanedUpSubject(PropertyReader.EmailProperty emailProperty, string propertyValue)
        {
            string ret = propertyValue;

            // wenn es sich nicht um Subject-Teile handelt oder die Prefixe nicht bereinigt werden 
            // sollen, brauchen wir diese abschließenden Operationen nicht durchführen
            if (new PropertyReader.EmailProperty[] { PropertyReader.EmailProperty.Subject,
                                                     PropertyReader.EmailProperty.SubjectPartL,
                                                     PropertyReader.EmailProperty.SubjectPartR }.Contains(emailProperty) && Options.Instance.Other.RemovePrefixesOfSubjectsUsedForFolderNames)
            {
                var unwantedPrefixes = Options.Instance.Other.UnwantedSubjectPrefixes.Replace(':', '_').Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();

                var valueBeforePass = ret;

                do
                {
                    valueBeforePass = ret;
                    foreach (var unwantedPrefix in unwantedPrefixes)
                    {
                        if (ret.StartsWith(unwantedPrefix, StringComparison.CurrentCultureIgnoreCase))
                        {
                            ret = ret.Substring(unwantedPrefix.Length).TrimStart();
                        }
                    }

                } while (valueBeforePass != ret);
            }

            return ret;
        }
    }
}
