/*
 * Holds the settings of one rule that extracts text from file content or message text, and builds
 * the placeholder token that stands for the rule. A token is "<", F or M for the content type,
 * "RuleId:", the rule's ID, the name in parentheses and ">". GetIsValidRuleName rejects names
 * containing any of those delimiter characters.
 */
using System.Linq;
using System.Windows.Forms;

namespace CysaVik
{
    public class TextExtractionRule
    {
        public enum ContentTypes
        {
            FileContent,
            MessageText
        }

        public enum Restrictions
        {
            FirstXCharacters,
            LastXCharacters,
            Regex
        }

        public int ID { get; set; } = -1;
        public string Name { get; set; } = SharedGlobalStrings.NeueRegel;
        public string TextFrom { get; set; } = "";
        public string TextTo { get; set; } = "";
        public int FirstXCharacters { get; set; } = 10;
        public int LastXCharacters { get; set; } = 10;
        public Restrictions Restriction { get; set; } = Restrictions.FirstXCharacters;
        public string Regex { get; set; } = "";
        /// <summary>
        /// In .NET regex substitution syntax, the default $0 stands for the whole match.
        /// </summary>
        public string RegexGroups { get; set; } = "$0";
        public string ExampleText { get; set; } = "";

        public string FilterAttachmentNameC { get; set; } = "";
        public string FilterAttachmentNameDNC { get; set; } = "";

        public EncodingManager EncodingManager { get; set; } = new EncodingManager();
        public ReplacementManager ReplacementManager { get; set; } = new ReplacementManager();

        /// <summary>
        /// Returns only the token part before the ID. FileContent gives "&lt;FRuleId:", and any
        /// other value gives "&lt;MRuleId:".
        /// </summary>
        public static string GetPlaceholderPrefix(ContentTypes contentType)
        {
            switch (contentType)
            {
                case ContentTypes.FileContent:
                    return "<" + "F" + "RuleId" + ":";
                default:
                    return "<" + "M" + "RuleId" + ":";
            }
        }

        public string GetPlaceholderText(ContentTypes contentType)
        {
            switch (contentType)
            {
                case ContentTypes.FileContent:
                    // For example, ID 3 and Name "Invoice" give "<FRuleId:3(Invoice)>".
                    return "<" + "F" + "RuleId" + $":{ID}" + @"(" + Name + ")" + @">";
                default:
                    return "<" + "M" + "RuleId" + $":{ID}" + @"(" + Name + ")" + @">";
            }
        }

        public bool GetIsValidRuleName()
        {
            // These are the token's delimiter characters. A name such as "a:b" shows a message box
            // and returns false, so call this from the UI thread.
            char[] invalidCharacters = { '(', ')', '<', '>', ':' };
            if (Name.Any(c => invalidCharacters.Contains(c)))
            {
                MessageBox.Show(SharedGlobalStrings.FolgendeZeichenDürfenImRegelnamen, SharedGlobalStrings.Hinweis, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            return true;
        }
    }
}
