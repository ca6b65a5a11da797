using System.Linq;

namespace CysaVik
{
    /// <summary>
    /// Decides by its name whether an attachment is read for a text extraction rule.
    /// </summary>
    public static class TextExtractorFilter
    {
        /// <summary>
        /// The name must pass the rule's "contains" and "does not contain" filters, which use the
        /// profile filter syntax (&lt;AND&gt;, &lt;OR&gt;); empty filters pass every name.
        /// </summary>
        public static bool GetIsValidAttachment(TextExtractionRule rule, string attachmentName)
        {
            return Filter.IsValidProperty(rule.FilterAttachmentNameC ?? "", attachmentName, Filter.ComparisonOperators.Contains, false)
                && Filter.IsValidProperty(rule.FilterAttachmentNameDNC ?? "", attachmentName, Filter.ComparisonOperators.DoesNotContain, false);
        }

        /// <summary>
        /// True when any rule of the list accepts the attachment.
        /// </summary>
        public static bool GetIsValidAttachment(TextExtractionRules rules, string attachmentName)
        {
            return rules.Items.Any(r => GetIsValidAttachment(r, attachmentName));
        }
    }
}
