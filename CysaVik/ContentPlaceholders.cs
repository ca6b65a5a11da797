/*
 * Turns text-extraction rules into (placeholder, extracted content) pairs, taking the source text
 * either from each rule's example text or from attachment bytes decoded with the rule's encoding.
 * Both public entry points walk the rules in order and stop at the first rule that fails,
 * returning false with a message prefixed by the file-content placeholder label. Every rule is cut
 * down by GetExtractedValue in the same order: cut after the start marker, cut before the end
 * marker, apply the chosen restriction, then swap the whole result through the rule's replacement
 * table. The placeholder text is always requested for the FileContent content type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;


namespace CysaVik
{
    public class ContentPlaceholders
    {
        /// <summary>
        /// Returns content placeholders extracted from the example texts of the rules
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="contentPlaceholders"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public static bool TryGetContentPlaceholders(TextExtractionRules rules, out List<(string Placeholder, string Content)> contentPlaceholders, out string errorMessage)
        {
            errorMessage = "";
            contentPlaceholders = new List<(string Placeholder, string Content)> { };

            TextExtractionRule.ContentTypes contentType = TextExtractionRule.ContentTypes.FileContent;
            bool res = true;

            // A rule whose extraction throws ends the loop, so pairs already added stay in the
            // list, but the method returns false.
            foreach (TextExtractionRule rule in rules.Items)
            {
                try
                {
                    string content = rule.ExampleText;
                    string extractedValue = GetExtractedValue(rule, content);
                    (string Placeholder, string Content) item = (rule.GetPlaceholderText(contentType), extractedValue);
                    contentPlaceholders.Add(item);
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                    res = false;
                    break;
                }
            }

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                errorMessage = $"{SharedGlobalStrings.Dateiinhaltsplatzhalter}: {errorMessage}";
            }

            // This check runs after the loop and replaces any earlier message whenever there is
            // exactly one rule and its example text is empty. It sets the message even when res is
            // still true.
            if (rules.Items.Count == 1 && string.IsNullOrEmpty(rules.Items.First().ExampleText))
            {
                errorMessage = $"{SharedGlobalStrings.Dateiinhaltsplatzhalter}: {SharedGlobalStrings.EsWurdeNochKeinBeispieltextEingetragen}";
            }

            return res;
        }

        /// <summary>
        /// Returns content placeholders extracted from the attachment contents
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="attachmentContentByName"></param>
        /// <param name="contentPlaceholders"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public static bool TryGetContentPlaceholders(TextExtractionRules rules, Dictionary<string, List<byte[]>> attachmentContentByName, out List<(string Placeholder, string Content)> contentPlaceholders, out string errorMessage)
        {
            errorMessage = "";
            contentPlaceholders = new List<(string Placeholder, string Content)> { };

            bool res = true;

            foreach (TextExtractionRule rule in rules.Items)
            {
                // The out errorMessage is overwritten on every pass, so only the failing rule's
                // message is kept. A rule that matches no attachment returns false with an empty
                // message, so no prefix is added.
                if (TryGetContentPlaceholder(rule, attachmentContentByName, out (string Placeholder, string Content) contentPlaceholder, out errorMessage))
                {
                    contentPlaceholders.Add(contentPlaceholder);
                }
                else
                {
                    res = false;
                    break;
                }
            }

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                errorMessage = $"{SharedGlobalStrings.Dateiinhaltsplatzhalter}: {errorMessage}";
            }

            return res;
        }

        private static bool TryGetContentPlaceholder(TextExtractionRule rule, Dictionary<string, List<byte[]>> attachmentContentByName, out (string Placeholder, string Content) contentPlaceholder, out string errorMessage)
        {
            TextExtractionRule.ContentTypes contentType = TextExtractionRule.ContentTypes.FileContent;

            errorMessage = "";
            contentPlaceholder = ("", "");
            bool res = false;

            try
            {
                // Every valid attachment and every byte array under it is processed, and each
                // result overwrites the previous one. The last successful extraction becomes the
                // placeholder.
                foreach (string attachmentName in attachmentContentByName.Keys)
                {
                    if (TextExtractorFilter.GetIsValidAttachment(rule, attachmentName))
                    {
                        foreach (byte[] attachmentBytes in attachmentContentByName[attachmentName])
                        {
                            string attachmentContent = rule.EncodingManager.GetEncoding().GetString(attachmentBytes);
                            string extractedValue = GetExtractedValue(rule, attachmentContent);
                            contentPlaceholder = (rule.GetPlaceholderText(contentType), extractedValue);
                            res = true;
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                errorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                res = false;
            }

            return res;
        }

        private static string GetExtractedValue(TextExtractionRule rule, string content)
        {
            string extractedValue = content;

            if (!string.IsNullOrEmpty(rule.TextFrom))
            {
                if (!extractedValue.Contains(rule.TextFrom))
                {
                    throw new Exception($"({rule.Name}) {SharedGlobalStrings.TextVonNichtEnthalten}");
                }
                else
                {
                    // Keeps only the text after the first ordinal occurrence of the start marker.
                    // With "Invoice No: 123 Date" and start "No: ", the result is "123 Date".
                    extractedValue = extractedValue.Substring(extractedValue.IndexOf(rule.TextFrom, StringComparison.Ordinal) + rule.TextFrom.Length);
                }
            }

            if (!string.IsNullOrEmpty(rule.TextTo))
            {
                if (!extractedValue.Contains(rule.TextTo))
                {
                    throw new Exception($"({rule.Name}) {SharedGlobalStrings.TextBisNichtEnthalten}");
                }
                else
                {
                    // Keeps the text before the first end marker in what is left. With end "
                    // Date", "123 Date" becomes "123".
                    extractedValue = extractedValue.Substring(0, extractedValue.IndexOf(rule.TextTo, StringComparison.Ordinal));
                }
            }

            switch (rule.Restriction)
            {
                case TextExtractionRule.Restrictions.FirstXCharacters:

                    if (extractedValue.Length < rule.FirstXCharacters)
                    {
                        throw new Exception($"({rule.Name}) {SharedGlobalStrings.AnzahlDerExtrahiertenZeichenNichtAusreichend}");
                    }
                    else
                    {
                        // FirstXCharacters needs at least that many characters and keeps the
                        // leading ones. With 3 and "12345", the result is "123".
                        extractedValue = extractedValue.Substring(0, rule.FirstXCharacters);
                    }
                    break;

                case TextExtractionRule.Restrictions.LastXCharacters:

                    if (extractedValue.Length < rule.LastXCharacters)
                    {
                        throw new Exception($"({rule.Name}) {SharedGlobalStrings.AnzahlDerExtrahiertenZeichenNichtAusreichend}");
                    }
                    else
                    {
                        // Keeps the trailing characters. With 2 and "12345", the start index is
                        // 5-2=3, giving "45".
                        extractedValue = extractedValue.Substring(extractedValue.Length - rule.LastXCharacters, rule.LastXCharacters);
                    }
                    break;

                case TextExtractionRule.Restrictions.Regex:

                    Regex r = new Regex(rule.Regex);

                    Match m = r.Match(extractedValue);

                    if (!m.Success)
                    {
                        throw new Exception($"({rule.Name}) {SharedGlobalStrings.RegexNichtErfüllt}");
                    }
                    else
                    {
                        // The result is built from the RegexGroups template, not from the matched
                        // text. With pattern (\d+)-(\d+), input "12-34" and template "$2/$1", the
                        // result is "34/12".
                        extractedValue = rule.RegexGroups;
                        bool isValid = false;

                        // Indices are replaced from 20 down to 0, so "$12" is replaced before "$1"
                        // could take its prefix. Indices at or above the match's group count are
                        // left as literal text.
                        for (int i = 20; i >= 0; i--)
                        {
                            if (extractedValue.Contains("$" + i.ToString()) && i < m.Groups.Count)
                            {
                                extractedValue = extractedValue.Replace("$" + i.ToString(), m.Groups[i].Value);
                                isValid = true;
                            }
                        }

                        // The rule fails only when no index was usable. A template with one valid
                        // and one out-of-range reference passes, keeping the raw "$n".
                        if (!isValid)
                        {
                            throw new Exception($"({rule.Name}) {SharedGlobalStrings.RegexGruppeNichtVerfügbar}");
                        }
                    }
                    break;
            }


            Dictionary<string, string> dictReplacements = rule.ReplacementManager.GetReplacementDict();

            // Replacement works only on an exact, case-sensitive match of the whole extracted
            // value, not on substrings. Values that have no entry pass through unchanged.
            if (dictReplacements.ContainsKey(extractedValue))
            {
                extractedValue = dictReplacements[extractedValue];
            }

            return extractedValue;
        }
    }
}
