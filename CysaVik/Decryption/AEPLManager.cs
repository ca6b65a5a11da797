using Decryption.Version3;

namespace Decryption
{
    /// <summary>
    /// Stand-in for the product's licence manager, which is not part of this code. It reads no
    /// licence and always reports the unlicensed edition.
    /// </summary>
    public class AEPLManager
    {
        public Editions Edition { get; private set; } = Editions.Free;

        public void ParseFileContent(string appDataDirectory)
        {
            Edition = Editions.Free;
        }
    }
}
