// Stand-in for the members of the Debenu Quick PDF Library 12.12 wrapper (PDFLibrary) that the vendor file
// CysaVik/DebenuPDFLibraryDLL1212/PDFLibrary.cs lacks: the constructor and the calls the code makes.
// Compiled into CysaVik (partial class). They go to the stand-in DLL, which answers 0 ("failed").
using System;

namespace DebenuPDFLibraryDLL1212
{
    public partial class PDFLibrary
    {
        public PDFLibrary(String DLLFileName)
        {
            dll = new DLL(DLLFileName);
            instanceID = dll.DebenuPDFLibraryCreateLibrary();
        }

        public Int32 LoadFromFile(String FileName, String Password)
        {
            if (dll == null) { return 0; }
            return dll.DebenuPDFLibraryLoadFromFile(instanceID, FileName, Password);
        }

        public Int32 EmbedFile(String Title, String FileName, String MIMEType)
        {
            if (dll == null) { return 0; }
            return dll.DebenuPDFLibraryEmbedFile(instanceID, Title, FileName, MIMEType);
        }

        public Int32 SaveToFile(String FileName)
        {
            if (dll == null) { return 0; }
            return dll.DebenuPDFLibrarySaveToFile(instanceID, FileName);
        }
    }
}
