/*
 * One named placeholder replacement list; defaults are ID -1, ":" delimiter, empty entries.
 */
namespace CysaVik
{
    public class PlaceholderReplacementList
    {
        public int ID { get; set; } = -1;

        public string Name { get; set; } = SharedGlobalStrings.NeueListe;

        public string Delimiter { get; set; } = ":";

        public string Entries { get; set; } = "";
    }
}
