namespace CysaVik.Classes
{
    /// <summary>
    /// Builds the report of a period from the stored EmailInfos.
    /// </summary>
    public class ReportGenerator
    {
        public enum Periods
        {
            FromTo
        }
    }
}
