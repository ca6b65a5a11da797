namespace CysaVik.Classes.CSV
{
    /// <summary>
    /// How a profile CSV file is read: its path, the cell delimiter and whether the first row holds
    /// captions.
    /// </summary>
    public class CSVSettings
    {
        public string FileName { get; set; } = "";
        public char Delimiter { get; set; } = ';';
        public bool FirstRowContainsCaptions { get; set; } = true;
    }
}
