// Stand-in for Microsoft.Office.Interop.PowerPoint (PowerPoint's COM object model): opens a .pptx presentation
// and exports each slide's text as one PDF page of the slide's size (ExportAsFixedFormat), turned to the
// slide orientation set. Binary .ppt files are not read. COM-import interfaces with a CoClass; plain coclasses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Office.StandIn;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpAlertLevel { ppAlertsNone = 1, ppAlertsAll = 2 }
    public enum PpFixedFormatType { ppFixedFormatTypeXPS = 1, ppFixedFormatTypePDF = 2 }
    public enum PpFixedFormatIntent { ppFixedFormatIntentScreen = 1, ppFixedFormatIntentPrint = 2 }
    public enum PpPrintHandoutOrder { ppPrintHandoutVerticalFirst = 1, ppPrintHandoutHorizontalFirst = 2 }
    public enum PpPrintOutputType { ppPrintOutputSlides = 1 }
    public enum PpPrintRangeType { ppPrintAll = 1, ppPrintSelection = 2, ppPrintCurrent = 3, ppPrintSlideRange = 4 }

    [ComImport, Guid("91493442-5A91-11CF-8700-00AA0060263B"), CoClass(typeof(ApplicationClass))]
    public interface Application
    {
        Presentations Presentations { get; }
        MsoTriState Visible { get; set; }
        bool DisplayDocumentInformationPanel { get; set; }
        PpAlertLevel DisplayAlerts { get; set; }
        void Quit();
    }

    [ComImport, Guid("91493462-5A91-11CF-8700-00AA0060263B")]
    public interface Presentations
    {
        Presentation Open(string FileName, [Optional, DefaultParameterValue(MsoTriState.msoFalse)] MsoTriState ReadOnly,
            [Optional, DefaultParameterValue(MsoTriState.msoFalse)] MsoTriState Untitled, [Optional, DefaultParameterValue(MsoTriState.msoTrue)] MsoTriState WithWindow);
    }

    [ComImport, Guid("9149349D-5A91-11CF-8700-00AA0060263B")]
    public interface Presentation
    {
        Application Application { get; }
        PageSetup PageSetup { get; }
        PrintOptions PrintOptions { get; }
        void ExportAsFixedFormat(string Path, PpFixedFormatType FixedFormatType,
            [Optional, DefaultParameterValue(PpFixedFormatIntent.ppFixedFormatIntentScreen)] PpFixedFormatIntent Intent,
            [Optional, DefaultParameterValue(MsoTriState.msoFalse)] MsoTriState FrameSlides,
            [Optional, DefaultParameterValue(PpPrintHandoutOrder.ppPrintHandoutVerticalFirst)] PpPrintHandoutOrder HandoutOrder,
            [Optional, DefaultParameterValue(PpPrintOutputType.ppPrintOutputSlides)] PpPrintOutputType OutputType,
            [Optional, DefaultParameterValue(MsoTriState.msoFalse)] MsoTriState PrintHiddenSlides, [Optional] PrintRange PrintRange,
            [Optional, DefaultParameterValue(PpPrintRangeType.ppPrintAll)] PpPrintRangeType RangeType, [Optional, DefaultParameterValue("")] string SlideShowName,
            [Optional, DefaultParameterValue(false)] bool IncludeDocProperties, [Optional, DefaultParameterValue(true)] bool KeepIRMSettings,
            [Optional, DefaultParameterValue(true)] bool DocStructureTags, [Optional, DefaultParameterValue(true)] bool BitmapMissingFonts,
            [Optional, DefaultParameterValue(false)] bool UseISO19005_1, [Optional] object ExternalExporter);
        void Close();
    }

    [ComImport, Guid("91493452-5A91-11CF-8700-00AA0060263B")]
    public interface PageSetup
    {
        MsoOrientation SlideOrientation { get; set; }
        MsoOrientation NotesOrientation { get; set; }
    }

    [ComImport, Guid("9149345D-5A91-11CF-8700-00AA0060263B")]
    public interface PrintOptions
    {
        MsoTriState PrintInBackground { get; set; }
        MsoTriState FitToPage { get; set; }
    }

    [ComImport, Guid("9149345C-5A91-11CF-8700-00AA0060263B")]
    public interface PrintRange { }

    public class ApplicationClass : Application
    {
        public ApplicationClass() { Presentations = new PresentationsClass(this); }
        public Presentations Presentations { get; }
        public MsoTriState Visible { get; set; } = MsoTriState.msoFalse;
        public bool DisplayDocumentInformationPanel { get; set; }
        public PpAlertLevel DisplayAlerts { get; set; } = PpAlertLevel.ppAlertsAll;
        /// <summary>
        /// Quit does nothing, unlike PowerPoint's, which closes the application.
        /// </summary>
        public void Quit() { }
    }

    internal class PresentationsClass : Presentations
    {
        private readonly Application _app;
        internal PresentationsClass(Application app) { _app = app; }
        /// <summary>
        /// ReadOnly, Untitled and WithWindow are ignored, and no window is ever shown.
        /// </summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow) => new PresentationClass(_app, FileName);
    }

    internal class PresentationClass : Presentation, PageSetup, PrintOptions
    {
        private readonly List<string> _slides;
        private readonly double _width, _height;

        internal PresentationClass(Application app, string path)
        {
            Application = app;
            _slides = DocumentReader.ReadPresentation(path, out _width, out _height);
            SlideOrientation = NotesOrientation = _width >= _height ? MsoOrientation.msoOrientationHorizontal : MsoOrientation.msoOrientationVertical;
        }

        public Application Application { get; }
        public PageSetup PageSetup => this;
        public PrintOptions PrintOptions => this;
        public MsoOrientation SlideOrientation { get; set; }
        public MsoOrientation NotesOrientation { get; set; }
        public MsoTriState PrintInBackground { get; set; } = MsoTriState.msoTrue;
        public MsoTriState FitToPage { get; set; } = MsoTriState.msoFalse;

        public void ExportAsFixedFormat(string Path, PpFixedFormatType FixedFormatType, PpFixedFormatIntent Intent, MsoTriState FrameSlides,
            PpPrintHandoutOrder HandoutOrder, PpPrintOutputType OutputType, MsoTriState PrintHiddenSlides, PrintRange PrintRange,
            PpPrintRangeType RangeType, string SlideShowName, bool IncludeDocProperties, bool KeepIRMSettings, bool DocStructureTags,
            bool BitmapMissingFonts, bool UseISO19005_1, object ExternalExporter)
        {
            if (FixedFormatType != PpFixedFormatType.ppFixedFormatTypePDF) throw new COMException("The stand-in exports PDF only.");
            double longSide = Math.Max(_width, _height), shortSide = Math.Min(_width, _height);
            // PrintRange, RangeType and PrintHiddenSlides are ignored, so every slide is exported,
            // hidden ones included. PowerPoint leaves hidden slides out by default.
            bool landscape = SlideOrientation != MsoOrientation.msoOrientationVertical;
            // Each slide becomes one or more pages of plain 18-point text, without the shapes,
            // images and layout that PowerPoint renders.
            TextPdf.Write(Path, _slides.Select(text => new TextSection
            {
                Text = text, Width = landscape ? longSide : shortSide, Height = landscape ? shortSide : longSide,
                Left = 36, Right = 36, Top = 36, Bottom = 36, FontSize = 18
            }));
        }

        public void Close() { }
    }
}
