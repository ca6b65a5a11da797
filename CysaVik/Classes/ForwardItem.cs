namespace CysaVik.Classes
{
    /// <summary>
    /// One forward of a processed e-mail: its recipients and which attachments go with it.
    /// </summary>
    public class ForwardItem
    {
        public string Recipients { get; set; } = "";
        public string FilterForFilename { get; set; } = "";
        public string FilterForFilenameDNC { get; set; } = "";
        public bool EvaluateLeadingAndTrailingSpaces { get; set; }
        public bool ExtractZIPArchives { get; set; }
        public string ZIPPassword { get; set; } = "";
    }
}
