namespace Decryption
{
    /// <summary>
    /// Stand-in for the product's hidden-string decoder, which is not part of this code. It decodes
    /// nothing: every licence key it is asked for comes back empty, so licence checks refuse.
    /// </summary>
    public static class Cryptography
    {
        public static byte[] GetBytesFromHexString(string hex)
        {
            return new byte[0];
        }

        public static string DecryptFromByteArray(byte[] data, string password)
        {
            return "";
        }
    }
}
