/*
 * Maps a chosen encoding kind, plus an optional code page, to a .NET Encoding object and to a
 * readable name. Callers set EncodingType, and Codepage when the kind is OTHER, before calling
 * GetEncoding. GetEncodingDescription is static and takes the name from the runtime's list of
 * encodings, falling back to the enum member's name.
 */
using System.Linq;
using System.Text;

namespace CysaVik
{
    public class EncodingManager
    {
        public EncodingTypes EncodingType { get; set; }

        /// <summary>
        /// Read only when EncodingType is OTHER and passed unchanged to Encoding.GetEncoding.
        /// </summary>
        public int Codepage { get; set; } = 0;

        /// <summary>
        /// Each member has an explicit integer, so reordering the members does not change the
        /// number a member converts to.
        /// </summary>
        public enum EncodingTypes : int
        {
            ANSI = 0,
            UTF8 = 1,
            UTF16LE = 2,
            UTF16BE = 3,
            UTF32LE = 4,
            UTF32BE = 5,
            UTF7 = 6,
            ASCII = 7,
            OTHER = 8
        }

        public Encoding GetEncoding()
        {
            switch (EncodingType)
            {
                case EncodingTypes.ANSI:
                    return Encoding.Default;
                case EncodingTypes.ASCII:
                    return Encoding.ASCII;
                case EncodingTypes.UTF8:
                    return Encoding.UTF8;
                case EncodingTypes.UTF16LE:
                    // The fixed numbers are the standard code pages for the kinds named by each
                    // case: 1200 and 1201 for UTF-16, 12000 and 12001 for UTF-32, and 65000 for
                    // UTF-7.
                    return GetEncodingFromCodePage(1200);
                case EncodingTypes.UTF16BE:
                    return GetEncodingFromCodePage(1201);
                case EncodingTypes.UTF32LE:
                    return GetEncodingFromCodePage(12000);
                case EncodingTypes.UTF32BE:
                    return GetEncodingFromCodePage(12001);
                case EncodingTypes.UTF7:
                    return GetEncodingFromCodePage(65000);
                case EncodingTypes.OTHER:
                    return GetEncodingFromCodePage(Codepage);
                // An integer outside the enum that is cast to EncodingTypes ends up here and is
                // treated like ANSI.
                default:
                    return Encoding.Default;
            }
        }

        private Encoding GetEncodingFromCodePage(int codepage)
        {            
            return Encoding.GetEncoding(codepage);
        }

        public static string GetEncodingDescription(EncodingTypes encodingType)
        {
            // Each branch takes the first entry whose CodePage matches and returns its
            // DisplayName. If no entry matches, it returns the member name, so UTF7 yields "UTF7"
            // when 65000 is not listed.
            EncodingInfo[] ecinfos = Encoding.GetEncodings();
            switch (encodingType)
            {
                case EncodingTypes.ANSI:
                    return ecinfos.FirstOrDefault(e => e.CodePage == Encoding.Default.CodePage)?.DisplayName ?? encodingType.ToString();
                case EncodingTypes.UTF8:
                    return ecinfos.FirstOrDefault(e => e.CodePage == Encoding.UTF8.CodePage)?.DisplayName ?? encodingType.ToString();
                case EncodingTypes.UTF16LE:
                    return ecinfos.FirstOrDefault(e => e.CodePage == 1200)?.DisplayName ?? encodingType.ToString();
                case EncodingTypes.UTF16BE:
                    return ecinfos.FirstOrDefault(e => e.CodePage == 1201)?.DisplayName ?? encodingType.ToString();
                case EncodingTypes.UTF32LE:
                    return ecinfos.FirstOrDefault(e => e.CodePage == 12000)?.DisplayName ?? encodingType.ToString();
                case EncodingTypes.UTF32BE:
                    return ecinfos.FirstOrDefault(e => e.CodePage == 12001)?.DisplayName ?? encodingType.ToString();
                case EncodingTypes.UTF7:
                    return ecinfos.FirstOrDefault(e => e.CodePage == 65000)?.DisplayName ?? encodingType.ToString();
                case EncodingTypes.ASCII:
                    return ecinfos.FirstOrDefault(e => e.CodePage == Encoding.ASCII.CodePage)?.DisplayName ?? encodingType.ToString();
                case EncodingTypes.OTHER:
                    // A shared label is returned, and Codepage is not consulted.
                    return SharedGlobalStrings.Andere;
            }
            // Reached only for values outside the enum, which get an empty string.
            return "";
        }
    }
}
