// Stand-in for Microsoft.Office.Interop.Excel (Excel's COM object model): opens an .xlsx workbook and exports
// its sheets' cell text as PDF (ExportAsFixedFormat), one sheet after the other, each in its page orientation.
// Binary .xls files are not read. COM-import interfaces with a CoClass as in the real interop; plain coclasses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.StandIn;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFixedFormatType { xlTypePDF = 0, xlTypeXPS = 1 }
    public enum XlPageOrientation { xlPortrait = 1, xlLandscape = 2 }

    [ComImport, Guid("000208D5-0000-0000-C000-000000000046"), CoClass(typeof(ApplicationClass))]
    public interface Application
    {
        Workbooks Workbooks { get; }
        bool ScreenUpdating { get; set; }
        bool DisplayAlerts { get; set; }
        bool DisplayDocumentActionTaskPane { get; set; }
        void Quit();
    }

    [ComImport, Guid("000208DB-0000-0000-C000-000000000046")]
    public interface Workbooks
    {
        Workbook Open(string Filename, [Optional] object UpdateLinks, [Optional] object ReadOnly, [Optional] object Format, [Optional] object Password,
            [Optional] object WriteResPassword, [Optional] object IgnoreReadOnlyRecommended, [Optional] object Origin, [Optional] object Delimiter,
            [Optional] object Editable, [Optional] object Notify, [Optional] object Converter, [Optional] object AddToMru, [Optional] object Local,
            [Optional] object CorruptLoad);
    }

    [ComImport, Guid("000208DA-0000-0000-C000-000000000046")]
    public interface _Workbook
    {
        Application Application { get; }
        Sheets Worksheets { get; }
        void ExportAsFixedFormat(XlFixedFormatType Type, [Optional] object Filename, [Optional] object Quality, [Optional] object IncludeDocProperties,
            [Optional] object IgnorePrintAreas, [Optional] object From, [Optional] object To, [Optional] object OpenAfterPublish,
            [Optional] object FixedFormatExtClassPtr);
        void Close([Optional] object SaveChanges, [Optional] object Filename, [Optional] object RouteWorkbook);
    }

    [ComImport, Guid("000208DA-0000-0000-C000-000000000046")]
    public interface Workbook : _Workbook { }

    [ComImport, Guid("000208D7-0000-0000-C000-000000000046")]
    public interface Sheets : IEnumerable { int Count { get; } }

    [ComImport, Guid("000208D8-0000-0000-C000-000000000046")]
    public interface Worksheet { PageSetup PageSetup { get; } }

    [ComImport, Guid("000208B4-0000-0000-C000-000000000046")]
    public interface PageSetup
    {
        XlPageOrientation Orientation { get; set; }
        object Zoom { get; set; }
        object FitToPagesWide { get; set; }
        object FitToPagesTall { get; set; }
    }

    public class ApplicationClass : Application
    {
        public ApplicationClass() { Workbooks = new WorkbooksClass(this); }
        public Workbooks Workbooks { get; }
        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool DisplayDocumentActionTaskPane { get; set; }
        /// <summary>
        /// Quit does nothing here, whereas Excel's Quit ends the application.
        /// </summary>
        public void Quit() { }
    }

    internal class WorkbooksClass : Workbooks
    {
        private readonly Application _app;
        internal WorkbooksClass(Application app) { _app = app; }

        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword,
            object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify, object Converter, object AddToMru,
            object Local, object CorruptLoad) => new WorkbookClass(_app, DocumentReader.ReadWorkbook(Filename));
    }

    internal class WorkbookClass : Workbook, Sheets
    {
        private readonly List<WorksheetClass> _sheets;
        internal WorkbookClass(Application app, List<string> sheets) { Application = app; _sheets = sheets.Select(t => new WorksheetClass(t)).ToList(); }

        public Application Application { get; }
        public Sheets Worksheets => this;
        public int Count => _sheets.Count;
        public IEnumerator GetEnumerator() => _sheets.GetEnumerator();

        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality, object IncludeDocProperties, object IgnorePrintAreas,
            object From, object To, object OpenAfterPublish, object FixedFormatExtClassPtr)
        {
            if (Type != XlFixedFormatType.xlTypePDF) throw new COMException("The stand-in exports PDF only.");
            // Excel's default page: A4 (as Word's stand-in), margins 0.7 in left/right and 0.75 in top/bottom.
            TextPdf.Write(Convert.ToString(Filename), _sheets.Select(s =>
            {
                // Only Orientation is used. Zoom, FitToPagesWide and FitToPagesTall are stored but
                // ignored, so a sheet is never scaled to fit as Excel would.
                bool landscape = s.PageSetup.Orientation == XlPageOrientation.xlLandscape;
                return new TextSection
                {
                    Text = s.Text, Width = landscape ? 841.9 : 595.3, Height = landscape ? 595.3 : 841.9,
                    Left = 50.4, Right = 50.4, Top = 54, Bottom = 54, FontSize = 10
                };
            }));
        }

        /// <summary>
        /// SaveChanges and Filename are ignored, so Close never saves, unlike Excel.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook) { }
    }

    internal class WorksheetClass : Worksheet, PageSetup
    {
        internal readonly string Text;
        internal WorksheetClass(string text) { Text = text; }
        public PageSetup PageSetup => this;
        public XlPageOrientation Orientation { get; set; } = XlPageOrientation.xlPortrait;
        public object Zoom { get; set; } = 100;
        public object FitToPagesWide { get; set; } = 1;
        public object FitToPagesTall { get; set; } = 1;
    }
}
