namespace CysaVik.Classes.Options
{
    public class OptionsFilter
    {
        /// <summary>
        /// Displayed compares the size Outlook shows for an attachment; Computed the length of its
        /// data.
        /// </summary>
        public enum SizeTypes
        {
            Displayed,
            Computed
        }

        public SizeTypes SizeType { get; set; }
    }
}
