// Stand-in for the Debenu Quick PDF Library 12.12 native DLL and its loader class `DLL` (vendor's .NET wrapper;
// the native library is not available here). Compiled into CysaVik beside the vendor's PDFLibrary.cs.
// No native library is loaded: every call answers 0 ("failed"); DebenuPDFLibraryUnlockKey refuses every
// licence key, so the product takes its own "not unlocked" branch.
using System;

namespace DebenuPDFLibraryDLL1212
{
    internal class DLL
    {
        internal DLL(string dllFileName) { DLLFileName = dllFileName; }
        internal string DLLFileName { get; }

        internal Int32 DebenuPDFLibraryCreateLibrary() => 0;
        internal Int32 DebenuPDFLibraryUnlockKey(Int32 instanceID, String licenseKey) => 0;
        internal Int32 DebenuPDFLibraryUnlocked(Int32 instanceID) => 0;
        internal Int32 DebenuPDFLibraryLoadFromFile(Int32 instanceID, String fileName, String password) => 0;
        internal Int32 DebenuPDFLibraryEmbedFile(Int32 instanceID, String title, String fileName, String mIMEType) => 0;
        internal Int32 DebenuPDFLibrarySaveToFile(Int32 instanceID, String fileName) => 0;
        internal IntPtr DebenuPDFLibraryCreateBuffer(Int32 instanceID, Int32 length) => IntPtr.Zero;
        internal Int32 DebenuPDFLibraryAddToBuffer(Int32 instanceID, IntPtr buffer, IntPtr source, Int32 length) => 0;
        internal Int32 DebenuPDFLibraryReleaseBuffer(Int32 instanceID, IntPtr buffer) => 0;
        internal Int32 DebenuPDFLibraryStoreCustomDataFromString(Int32 instanceID, String key, IntPtr newValue, Int32 location, Int32 options) => 0;
        internal Int32 DebenuPDFLibraryStringResultLength(Int32 instanceID) => 0;
        internal Int32 DebenuPDFLibraryTestTempPath(Int32 instanceID) => 0;
        internal Int32 DebenuPDFLibraryTransformFile(Int32 instanceID, String inputFileName, String password, String outputFileName, Int32 transformType, Int32 options) => 0;
        internal Int32 DebenuPDFLibraryUpdateAndFlattenFormField(Int32 instanceID, Int32 index) => 0;
        internal Int32 DebenuPDFLibraryUpdateAppearanceStream(Int32 instanceID, Int32 index) => 0;
        internal Int32 DebenuPDFLibraryUpdateTrueTypeSubsettedFont(Int32 instanceID, String subsetChars) => 0;
        internal Int32 DebenuPDFLibraryUseKerning(Int32 instanceID, Int32 kern) => 0;
        internal Int32 DebenuPDFLibraryUseUnsafeContentStreams(Int32 instanceID, Int32 safetyLevel) => 0;
    }
}
