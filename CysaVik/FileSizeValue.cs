namespace CysaVik
{
    /// <summary>
    /// A file size given as a number and a unit; units step by 1024.
    /// </summary>
    public class FileSizeValue
    {
        /// <summary>
        /// The numeric values are written to CSV, so members must not be reordered.
        /// </summary>
        public enum Units
        {
            Byte,
            KB,
            MB,
            GB
        }

        public int Value { get; set; }
        public Units Unit { get; set; } = Units.KB;

        public long GetFileSizeInBytes()
        {
            long bytes = Value;
            for (var i = 0; i < (int)Unit; i++)
                bytes *= 1024;
            return bytes;
        }
    }
}
