/*
 * Finds the confirmation link in the current email. The body comes from the Redemption item when
 * one exists, otherwise from the Outlook item. Only an HTML body is parsed with HtmlAgilityPack,
 * and the longest href that starts with the profile's URL prefix is chosen. Both confirmers call
 * TryGetLink and use its isHTML flag to tell a body with no HTML apart from an HTML body with no
 * matching link.
 */
using CysaVik.Classes;
using HtmlAgilityPack;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace CysaVik
{
    public class ConfirmerHelper
    {
        public static bool TryGetLink(TaskObjects taskObjects, out string link, out bool isHTML)
        {
            // link stays null on every false return. isHTML is already set by TryGetEmailText even
            // when that call returns false, so callers can still read it.
            link = null;
            if (!TryGetEmailText(taskObjects, out string emailText, out isHTML)) return false;

            string urlPrefix = taskObjects.Profile.TaskConfirm.URLPrefix;

            if (isHTML)
            {
                List<string> linkAddressList = new List<string>();


                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(emailText);

                // SelectNodes returns null when no anchor has an href, and the empty sequence
                // keeps the loop from failing in that case.
                foreach (HtmlNode node in doc.DocumentNode.SelectNodes("//a[@href]") ?? Enumerable.Empty<HtmlNode>())
                {
                    HtmlAttribute att = node.Attributes["href"];
                    if (!string.IsNullOrWhiteSpace(att.Value))
                    {
                        linkAddressList.Add(att.Value);
                    }
                }

                if (linkAddressList.Any())
                {
                    // Sorts longest first, then takes the first href that starts with the prefix
                    // (case-sensitive). Example with prefix "ab" and hrefs "ab", "abcd",
                    // "xabcdef": "xabcdef" is longest but fails the prefix test, so "abcd" is
                    // returned.
                    var longestMatchingLink = linkAddressList.OrderByDescending(l => l.Length)
                        .FirstOrDefault(l => l.StartsWith(urlPrefix));
                    if (longestMatchingLink != null && !string.IsNullOrWhiteSpace(longestMatchingLink))
                    {
                        link = longestMatchingLink;
                        return true;
                    }
                }
                return false;
            }
            else
            {
                // Plain-text bodies are not searched; the caller sees isHTML false and reports a
                // body without HTML.
                return false;
            }
        }

        /// <summary>
        /// The Redemption item takes precedence over the Outlook item. isHTML is true only for a
        /// non-blank HTMLBody; otherwise the plain Body is used. Returns false when neither item
        /// exists or the chosen text is blank.
        /// </summary>
        private static bool TryGetEmailText(TaskObjects taskObjects, out string emailText, out bool isHTML)
        {
            var mailItemRDO = taskObjects.EMailRDO;
            if (mailItemRDO != null)
            {
                isHTML = !string.IsNullOrWhiteSpace(mailItemRDO.HTMLBody);
                emailText = isHTML ? mailItemRDO.HTMLBody : mailItemRDO.Body;
            }
            else
            {
                var mailItem = taskObjects.EMail;
                if (mailItem != null)
                {
                    isHTML = !string.IsNullOrWhiteSpace(mailItem.HTMLBody);
                    emailText = isHTML ? mailItem.HTMLBody : mailItem.Body;
                }
                else
                {
                    isHTML = false;
                    emailText = null;
                }
            }
            return !string.IsNullOrWhiteSpace(emailText);
        }

        /// <summary>
        /// Treats CRLF, LF and lone CR all as line breaks. Example: "a\r\n\nb" becomes "a\r\rb" and
        /// splits into "a", "", "b"; the blank entry is removed unless keepBlanks is true. Null or
        /// empty text gives an empty list.
        /// </summary>
        private static List<string> GetTextAsStringList(string text, bool keepBlanks = false)
        {
            List<string> stringList = new List<string>();
            if (!string.IsNullOrEmpty(text))
            {
                text = text.Replace("\r\n", "\r");
                text = text.Replace("\n", "\r");
                stringList.AddRange(text.Split(new[] { "\r" }, StringSplitOptions.None));
            }
            if (!keepBlanks)
                stringList.RemoveAll(l => string.IsNullOrEmpty(l));

            return stringList;
        }
    }
}
