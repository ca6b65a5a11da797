namespace CysaVik
{
    /// <summary>
    /// Link files (.attlnk) that an extracted attachment leaves behind, and what is done with them.
    /// </summary>
    public static class LinkDelegation
    {
        public enum Tasks
        {
            None
        }
    }
}
