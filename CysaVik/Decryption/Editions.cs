namespace Decryption.Version3
{
    /// <summary>
    /// The product's editions. Free is what an unlicensed installation runs as.
    /// </summary>
    public enum Editions
    {
        Free,
        Basic,
        Regular,
        Edition50Profiles,
        Edition100Profiles
    }
}
