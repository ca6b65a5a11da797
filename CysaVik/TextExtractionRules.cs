using System.Collections.Generic;

namespace CysaVik
{
    /// <summary>
    /// The text extraction rules of a storage manager; their placeholders are filled only while
    /// Active.
    /// </summary>
    public class TextExtractionRules
    {
        public bool Active { get; set; } = true;
        public List<TextExtractionRule> Items { get; set; } = new List<TextExtractionRule>();
    }
}
