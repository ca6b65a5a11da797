// Stand-in for Microsoft.Office.Interop.Word (Word's COM object model): opens HTML, text, RTF and .docx files
// and writes their text as PDF (ExportAsFixedFormat, SaveAs2 wdFormatPDF) or as text (SaveAs2 wdFormatText),
// honouring page size, orientation, margins and the document font. Images (InlineShapes) are not read.
// Interfaces are COM imports with a CoClass, like the real interop, so `new Application()` and calls that
// omit `ref` compile; the coclasses are plain managed classes (Mono has no COM activation).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Office.StandIn;

namespace Microsoft.Office.Interop.Word
{
    public enum WdPaperSize
    {
        wdPaperLetter = 2, wdPaperLegal = 4, wdPaperA3 = 6, wdPaperA4 = 7, wdPaperLedger = 19, wdPaperTabloid = 23,
        wdPaperEnvelopePersonal = 40, wdPaperCustom = 41
    }
    public enum WdOrientation { wdOrientPortrait = 0, wdOrientLandscape = 1 }
    public enum WdExportFormat { wdExportFormatPDF = 17, wdExportFormatXPS = 18 }
    public enum WdExportOptimizeFor { wdExportOptimizeForPrint = 0, wdExportOptimizeForOnScreen = 1 }
    public enum WdExportRange { wdExportAllDocument = 0, wdExportSelection = 1, wdExportCurrentPage = 2, wdExportFromTo = 3 }
    public enum WdExportItem { wdExportDocumentContent = 0, wdExportDocumentWithMarkup = 7 }
    public enum WdExportCreateBookmarks { wdExportCreateNoBookmarks = 0, wdExportCreateHeadingBookmarks = 1, wdExportCreateWordBookmarks = 2 }
    public enum WdSaveFormat { wdFormatDocument = 0, wdFormatText = 2, wdFormatUnicodeText = 7, wdFormatPDF = 17 }
    public enum WdSaveOptions { wdDoNotSaveChanges = 0, wdSaveChanges = -1, wdPromptToSaveChanges = -2 }
    public enum WdUnderline { wdUnderlineNone = 0, wdUnderlineSingle = 1 }

    [ComImport, Guid("00020970-0000-0000-C000-000000000046"), CoClass(typeof(ApplicationClass))]
    public interface Application
    {
        Documents Documents { get; }
        bool Visible { get; set; }
        float InchesToPoints(float Inches);
        void Quit([Optional] ref object SaveChanges, [Optional] ref object OriginalFormat, [Optional] ref object RouteDocument);
    }

    [ComImport, Guid("0002096C-0000-0000-C000-000000000046")]
    public interface Documents : IEnumerable
    {
        int Count { get; }
        Document Open([Optional] ref object FileName, [Optional] ref object ConfirmConversions, [Optional] ref object ReadOnly,
            [Optional] ref object AddToRecentFiles, [Optional] ref object PasswordDocument, [Optional] ref object PasswordTemplate,
            [Optional] ref object Revert, [Optional] ref object WritePasswordDocument, [Optional] ref object WritePasswordTemplate,
            [Optional] ref object Format, [Optional] ref object Encoding, [Optional] ref object Visible, [Optional] ref object OpenAndRepair,
            [Optional] ref object DocumentDirection, [Optional] ref object NoEncodingDialog, [Optional] ref object XMLTransform);
    }

    [ComImport, Guid("0002096B-0000-0000-C000-000000000046")]
    public interface _Document
    {
        PageSetup PageSetup { get; set; }
        Range Content { get; }
        InlineShapes InlineShapes { get; }
        Range Range([Optional] ref object Start, [Optional] ref object End);
        void Close([Optional] ref object SaveChanges, [Optional] ref object OriginalFormat, [Optional] ref object RouteDocument);
        void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat,
            [Optional, DefaultParameterValue(false)] bool OpenAfterExport,
            [Optional, DefaultParameterValue(WdExportOptimizeFor.wdExportOptimizeForPrint)] WdExportOptimizeFor OptimizeFor,
            [Optional, DefaultParameterValue(WdExportRange.wdExportAllDocument)] WdExportRange Range,
            [Optional, DefaultParameterValue(1)] int From, [Optional, DefaultParameterValue(1)] int To,
            [Optional, DefaultParameterValue(WdExportItem.wdExportDocumentContent)] WdExportItem Item,
            [Optional, DefaultParameterValue(false)] bool IncludeDocProps, [Optional, DefaultParameterValue(true)] bool KeepIRM,
            [Optional, DefaultParameterValue(WdExportCreateBookmarks.wdExportCreateNoBookmarks)] WdExportCreateBookmarks CreateBookmarks,
            [Optional, DefaultParameterValue(true)] bool DocStructureTags, [Optional, DefaultParameterValue(true)] bool BitmapMissingFonts,
            [Optional, DefaultParameterValue(false)] bool UseISO19005_1, [Optional] ref object FixedFormatExtClassPtr);
        void SaveAs2([Optional] ref object FileName, [Optional] ref object FileFormat, [Optional] ref object LockComments, [Optional] ref object Password,
            [Optional] ref object AddToRecentFiles, [Optional] ref object WritePassword, [Optional] ref object ReadOnlyRecommended,
            [Optional] ref object EmbedTrueTypeFonts, [Optional] ref object SaveNativePictureFormat, [Optional] ref object SaveFormsData,
            [Optional] ref object SaveAsAOCELetter, [Optional] ref object Encoding, [Optional] ref object InsertLineBreaks,
            [Optional] ref object AllowSubstitutions, [Optional] ref object LineEnding, [Optional] ref object AddBiDiMarks,
            [Optional] ref object CompatibilityMode);
    }

    [ComImport, Guid("0002096B-0000-0000-C000-000000000046")]
    public interface Document : _Document { }

    [ComImport, Guid("00020971-0000-0000-C000-000000000046")]
    public interface PageSetup
    {
        WdPaperSize PaperSize { get; set; }
        WdOrientation Orientation { get; set; }
        float PageWidth { get; set; }
        float PageHeight { get; set; }
        float TopMargin { get; set; }
        float BottomMargin { get; set; }
        float LeftMargin { get; set; }
        float RightMargin { get; set; }
        float HeaderDistance { get; set; }
        float FooterDistance { get; set; }
    }

    [ComImport, Guid("0002095E-0000-0000-C000-000000000046")]
    public interface Range
    {
        int Start { get; set; }
        int End { get; set; }
        Font Font { get; set; }
        void Select();
    }

    [ComImport, Guid("00020952-0000-0000-C000-000000000046")]
    public interface Font
    {
        string Name { get; set; }
        float Size { get; set; }
        int Bold { get; set; }
        int Italic { get; set; }
        int StrikeThrough { get; set; }
        WdUnderline Underline { get; set; }
    }

    [ComImport, Guid("000209A9-0000-0000-C000-000000000046")]
    public interface InlineShapes : IEnumerable { int Count { get; } }

    [ComImport, Guid("000209A8-0000-0000-C000-000000000046")]
    public interface InlineShape
    {
        float Width { get; set; }
        float ScaleWidth { get; set; }
        float ScaleHeight { get; set; }
    }

    public class ApplicationClass : Application
    {
        private readonly DocumentsClass _documents = new DocumentsClass();
        public Documents Documents => _documents;
        public bool Visible { get; set; }
        public float InchesToPoints(float Inches) => Inches * 72f;
        /// <summary>
        /// SaveChanges and the other arguments are ignored, and open documents are only dropped
        /// from the list. Word would instead save or discard them as SaveChanges asks, and then end
        /// its process.
        /// </summary>
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => _documents.Items.Clear();
    }

    internal class DocumentsClass : Documents
    {
        internal readonly List<DocumentClass> Items = new List<DocumentClass>();
        public int Count => Items.Count;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();

        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            // Only FileName is read here. ReadOnly, Format, the passwords, Encoding and the other
            // arguments are ignored, though Word would honour them.
            var doc = new DocumentClass(this, DocumentReader.ReadText(Convert.ToString(FileName)));
            Items.Add(doc);
            return doc;
        }
    }

    internal class DocumentClass : Document
    {
        private readonly DocumentsClass _owner;
        internal readonly string Text;
        internal readonly FontClass DocumentFont = new FontClass();

        internal DocumentClass(DocumentsClass owner, string text) { _owner = owner; Text = text; }

        public PageSetup PageSetup { get; set; } = new PageSetupClass();
        public Range Content => new RangeClass(this, 0, Text.Length);
        public InlineShapes InlineShapes { get; } = new InlineShapesClass();

        /// <summary>
        /// A Start or End that is not a boxed int (a long, Missing or null) falls back to the
        /// document's start or end. Word accepts any numeric value here.
        /// </summary>
        public Range Range(ref object Start, ref object End) =>
            new RangeClass(this, Start is int s ? s : 0, End is int e ? e : Text.Length);

        /// <summary>
        /// SaveChanges is ignored and nothing is written. Word would save or discard changes as
        /// that argument asks.
        /// </summary>
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => _owner.Items.Remove(this);

        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport, WdExportOptimizeFor OptimizeFor,
            WdExportRange Range, int From, int To, WdExportItem Item, bool IncludeDocProps, bool KeepIRM, WdExportCreateBookmarks CreateBookmarks,
            bool DocStructureTags, bool BitmapMissingFonts, bool UseISO19005_1, ref object FixedFormatExtClassPtr)
        {
            // XPS throws here, though Word exports it. For PDF, Range, From, To, Item, the
            // bookmark and tag switches and UseISO19005_1 are all ignored, and the whole document
            // is written, where Word would honour them.
            if (ExportFormat != WdExportFormat.wdExportFormatPDF) throw new COMException("The stand-in exports PDF only.");
            TextPdf.Write(OutputFileName, new[] { Section() });
        }

        public void SaveAs2(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password, ref object AddToRecentFiles,
            ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts, ref object SaveNativePictureFormat,
            ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding, ref object InsertLineBreaks, ref object AllowSubstitutions,
            ref object LineEnding, ref object AddBiDiMarks, ref object CompatibilityMode)
        {
            string path = Convert.ToString(FileName);
            var format = FileFormat is WdSaveFormat f ? f : FileFormat is int i ? (WdSaveFormat)i : WdSaveFormat.wdFormatDocument;
            switch (format)
            {
                case WdSaveFormat.wdFormatText:
                    TextPdf.WriteText(path, Text, Encoding is int cp ? System.Text.Encoding.GetEncoding(cp) : new UTF8Encoding(false));
                    break;
                case WdSaveFormat.wdFormatUnicodeText:
                    TextPdf.WriteText(path, Text, System.Text.Encoding.Unicode);
                    break;
                case WdSaveFormat.wdFormatPDF:
                    TextPdf.Write(path, new[] { Section() });
                    break;
                default:
                    // Every format other than the two text formats and PDF throws here, while Word
                    // would write it. That includes wdFormatDocument, which an omitted or
                    // unrecognised FileFormat becomes.
                    throw new COMException("The stand-in saves text and PDF only (format " + format + ").");
            }
        }

        private TextSection Section()
        {
            var p = (PageSetupClass)PageSetup;
            return new TextSection
            {
                Text = Text, Width = p.PageWidth, Height = p.PageHeight,
                Left = p.LeftMargin, Right = p.RightMargin, Top = p.TopMargin, Bottom = p.BottomMargin,
                FontName = DocumentFont.Name, FontSize = DocumentFont.Size, Bold = DocumentFont.Bold != 0, Italic = DocumentFont.Italic != 0,
                Strikeout = DocumentFont.StrikeThrough != 0, Underline = DocumentFont.Underline != WdUnderline.wdUnderlineNone
            };
        }
    }

    /// <summary>Paper size sets the page's width and height; orientation swaps them, as in Word.</summary>
    internal class PageSetupClass : PageSetup
    {
        private static readonly Dictionary<WdPaperSize, float[]> Sizes = new Dictionary<WdPaperSize, float[]>
        {
            { WdPaperSize.wdPaperLetter, new[] { 612f, 792f } }, { WdPaperSize.wdPaperLegal, new[] { 612f, 1008f } },
            { WdPaperSize.wdPaperA3, new[] { 841.9f, 1190.55f } }, { WdPaperSize.wdPaperA4, new[] { 595.3f, 841.9f } },
            { WdPaperSize.wdPaperLedger, new[] { 1224f, 792f } }, { WdPaperSize.wdPaperTabloid, new[] { 792f, 1224f } },
            { WdPaperSize.wdPaperEnvelopePersonal, new[] { 261f, 468f } },
        };
        private WdPaperSize _paperSize = WdPaperSize.wdPaperA4;
        private WdOrientation _orientation = WdOrientation.wdOrientPortrait;

        public WdPaperSize PaperSize
        {
            get => _paperSize;
            set
            {
                if (!Sizes.TryGetValue(value, out float[] size)) throw new COMException("The stand-in does not know paper size " + value + ".");
                _paperSize = value;
                bool landscape = _orientation == WdOrientation.wdOrientLandscape;
                PageWidth = landscape ? Math.Max(size[0], size[1]) : size[0];
                PageHeight = landscape ? Math.Min(size[0], size[1]) : size[1];
            }
        }

        public WdOrientation Orientation
        {
            get => _orientation;
            set
            {
                if (value == _orientation) return;
                _orientation = value;
                float w = PageWidth; PageWidth = PageHeight; PageHeight = w;
            }
        }

        public float PageWidth { get; set; } = 595.3f;
        public float PageHeight { get; set; } = 841.9f;
        public float TopMargin { get; set; } = 72f;
        public float BottomMargin { get; set; } = 72f;
        public float LeftMargin { get; set; } = 72f;
        public float RightMargin { get; set; } = 72f;
        public float HeaderDistance { get; set; } = 36f;
        public float FooterDistance { get; set; } = 36f;
    }

    /// <summary>A range's font is the document's font: the code only formats the whole document.</summary>
    internal class RangeClass : Range
    {
        private readonly DocumentClass _doc;
        internal RangeClass(DocumentClass doc, int start, int end) { _doc = doc; Start = start; End = end; }
        public int Start { get; set; }
        public int End { get; set; }
        /// <summary>
        /// Assigning a Font is ignored, and a change made through any range's font changes the
        /// whole document's font. Word applies such a change only to that range's text.
        /// </summary>
        public Font Font { get => _doc.DocumentFont; set { } }
        /// <summary>
        /// Select does nothing here, whereas in Word it moves the selection to the range.
        /// </summary>
        public void Select() { }
    }

    internal class FontClass : Font
    {
        public string Name { get; set; } = "Calibri";
        public float Size { get; set; } = 11f;
        public int Bold { get; set; }
        public int Italic { get; set; }
        public int StrikeThrough { get; set; }
        public WdUnderline Underline { get; set; }
    }

    internal class InlineShapesClass : InlineShapes
    {
        public int Count => 0;
        public IEnumerator GetEnumerator() => new InlineShape[0].GetEnumerator();
    }
}
