/*
 * Prints an Outlook e-mail or one of its attachments, after checking it against the profile's
 * filter. Print sends messages down one path: they are saved as a temporary HTML file, laid out in
 * Word and exported to PDF. It sends attachments down another, picked by file extension. PDFs go
 * straight to the PDF library; Office formats and any other extension are first converted to PDF
 * through Word, PowerPoint or Excel automation; images go through a System.Drawing PrintDocument.
 * Every PDF ends in PrintPdfFile, which prints to taskData.PrinterName with the task's copies,
 * resolution, colour, duplex, collate, orientation and page range. Results are reported through
 * taskData.ProcessStatus and ErrorMessage rather than by throwing, except where a save to disk or
 * a Print/PrintAttachment branch runs outside a try block.
 */
using System;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Management;
using System.Threading;
using DebenuPDFLibraryDLL1212;
using Decryption;

using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.PowerPoint;

using Application = Microsoft.Office.Interop.Outlook.Application;
using Document = Microsoft.Office.Interop.Word.Document;
using Options = SyreTo.Classes.Options;
using Exception = System.Exception;
using Range = Microsoft.Office.Interop.Word.Range;
using Rectangle = System.Drawing.Rectangle;

namespace SyreTo
{
    public class Printer
    {
        /// <summary>
        /// Returns true only when taskData.ProcessStatus ends as Success; a filter mismatch sets
        /// NoMatch and prints nothing.
        /// </summary>
        public static Boolean Print(SyreTo.Classes.TaskObjects taskObjects, TaskDataPrint taskData)
        {
            bool isValid = false;

            // A Redemption-style RDO item takes priority over the Outlook object model item; the
            // matching IsValidAttachment overload is used for each.
            if (taskObjects.EMailRDO != null)
            {
                isValid = taskObjects.Profile.Filter.IsValidMail(taskObjects.EMailRDO);
                // For an attachment task the mail and the attachment must both pass, combined with
                // &=; for a message task only the mail filter counts.
                if (taskData.Type == TaskDataPrint.Types.Attachment)
                {
                    isValid &= taskObjects.Profile.Filter.IsValidAttachment(taskObjects.AttachmentRDO, false);
                }
            }
            else
            {
                isValid = taskObjects.Profile.Filter.IsValidMail(taskObjects.EMail);
                if (taskData.Type == TaskDataPrint.Types.Attachment)
                {
                    isValid &= taskObjects.Profile.Filter.IsValidAttachment(taskObjects.EMail, taskObjects.Attachment, false);
                }
            }

            if (isValid)
            {
                // A type other than Message or Attachment prints nothing and leaves ProcessStatus
                // as it was on entry.
                if (taskData.Type == TaskDataPrint.Types.Message)
                {
                    PrintMessage(taskObjects, taskData);
                }
                else if (taskData.Type == TaskDataPrint.Types.Attachment)
                {
                    PrintAttachment(taskObjects, taskData);
                }
            }
            else
            {
                taskData.ProcessStatus = TaskData.TaskProcessStatus.NoMatch;
            }
            // This runs after both the valid and the invalid path, but it is skipped if
            // PrintMessage or PrintAttachment lets an exception escape, such as a failed
            // SaveAsFile.
            OutlookHelper.Collect();

            return taskData.ProcessStatus == TaskData.TaskProcessStatus.Success;
        }

        /// <summary>
        /// The mail is turned into HTML, opened in Word with fixed A4 page setup, exported to PDF
        /// and then printed by PrintPdfFile. Two nested try blocks separate failures in the inner
        /// print steps from failures in saving the HTML or reading printer settings; both log, set
        /// Error and optionally show the message.
        /// </summary>
        public static void PrintMessage(SyreTo.Classes.TaskObjects taskObjects, TaskDataPrint taskData)
        {
            // The temp name is the same on every call, so each run overwrites the previous HTML
            // file; it is deleted at the end whatever the outcome.
            string htmFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "IXDEVOFilePrinter_Temp.htm");

            try
            {
                // file
                SaveAsHtmlFile(taskObjects, htmFileName, taskData);

                // A fresh PrinterSettings is snapshotted into pagePrintSettings before the task's
                // settings are written into it, so the snapshot can be assigned back after
                // printing or on an invalid printer.
                PagePrintSettings pagePrintSettings = new PagePrintSettings();

                var printerSettings = new System.Drawing.Printing.PrinterSettings();
                pagePrintSettings.AssignFromPageSettings(printerSettings);
                taskData.PrintSettings.AssignToPageSettings(printerSettings);

                // IsValid is false when the printer named by the task's settings is not installed;
                // the snapshot is restored and the method returns before Word is touched, leaving
                // ProcessStatus as Error.
                if (!printerSettings.IsValid)
                {
                    string printerName = printerSettings.PrinterName;
                    pagePrintSettings.AssignToPageSettings(printerSettings);
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                    if (Options.Instance.Processing.ShowMessages)
                    {
                        System.Windows.Forms.MessageBox.Show(string.Format(SharedGlobalStringsV1.XIstKeinGültigerDrucker, printerName));
                    }
                    return;
                }

                // print
                try
                {
                    // convert to pdf
                    string pdfPath = htmFileName + ".pdf";
                    Microsoft.Office.Interop.Word.Application ActiveApp = taskObjects.WordApplication;

                    // A pause of the configured Word length separates each Word automation step
                    // here and in the other Word-based methods.
                    Thread.Sleep(AppData.GetWordPause());

                    Microsoft.Office.Interop.Word.Documents Doc = ActiveApp.Documents;
                    _Document doc = Doc.Open(htmFileName, Visible: false);

                    Thread.Sleep(AppData.GetWordPause());

                    // A4 with 0.4-inch margins is applied whatever the task's own page settings
                    // say; InchesToPoints turns 0.4 into 28.8 points at 72 points per inch, and
                    // header and footer distances become 0.
                    doc.PageSetup.PaperSize = WdPaperSize.wdPaperA4;
                    doc.PageSetup.TopMargin = ActiveApp.InchesToPoints(0.4f);
                    doc.PageSetup.LeftMargin = ActiveApp.InchesToPoints(0.4f);
                    doc.PageSetup.BottomMargin = ActiveApp.InchesToPoints(0.4f);
                    doc.PageSetup.RightMargin = ActiveApp.InchesToPoints(0.4f);
                    doc.PageSetup.HeaderDistance = ActiveApp.InchesToPoints(0);
                    doc.PageSetup.FooterDistance = ActiveApp.InchesToPoints(0);

                    Thread.Sleep(AppData.GetWordPause());

                    // Exports the whole document to PDF without opening it afterwards, optimised
                    // for print and without bookmarks; the 1, 1 from/to pages only apply to a
                    // from-to range, so they are ignored with wdExportAllDocument.
                    doc.ExportAsFixedFormat(pdfPath, WdExportFormat.wdExportFormatPDF, false, WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange.wdExportAllDocument, 1, 1, WdExportItem.wdExportDocumentContent, false, true, WdExportCreateBookmarks.wdExportCreateNoBookmarks, true, true, false);

                    Thread.Sleep(AppData.GetWordPause());

                    // close 
                    object saveOption = WdSaveOptions.wdDoNotSaveChanges;
                    object originalFormat = Type.Missing;
                    object routeDocument = Type.Missing;
                    // The document is closed without saving, so the page setup changes never reach
                    // the HTML file.
                    doc.Close(ref saveOption, ref originalFormat, ref routeDocument);

                    // print pdf file
                    PrintPdfFile(taskObjects, pdfPath, taskData);
                    // PrintPdfFile catches its own exceptions and does not change ProcessStatus,
                    // so a failure inside it leaves ErrorMessage set while this line still records
                    // Success.
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                }
                catch (Exception ex)
                {
                    taskData.ErrorMessage = ex.Message;
                    ErrorLog.Instance.Add(new ErrorLogItem(ex));
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                    if (Options.Instance.Processing.ShowMessages)
                    {
                        System.Windows.Forms.MessageBox.Show(ex.Message);
                    }
                }

                // This restore runs after the inner try whether it succeeded or not, but it is
                // skipped if the earlier steps threw into the outer catch.
                pagePrintSettings.AssignToPageSettings(printerSettings);
            }
            catch (Exception ex)
            {
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                if (Options.Instance.Processing.ShowMessages)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }

            try
            {
                // The HTML file is deleted even after an error; a failed delete is only logged and
                // does not change the status.
                System.IO.File.Delete(htmFileName);
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        /// <summary>
        /// Saves the attachment to the temp folder under its own file name, then chooses a printing
        /// route by extension. It uses the same snapshot-and-restore handling of PrinterSettings as
        /// PrintMessage.
        /// </summary>
        public static void PrintAttachment(SyreTo.Classes.TaskObjects taskObjects, TaskDataPrint taskData)
        {
            // GetFileName strips any directory parts from the attachment name; a null name becomes
            // the bare temp directory path.
            string attFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(taskData.AttachmentFileName ?? string.Empty));

            // A name without an extension, including a null name, returns before anything is saved
            // and leaves ProcessStatus unchanged, so Print then returns false unless the status
            // was already Success.
            if (!System.IO.Path.HasExtension(attFileName))
            {
                return;
            }

            // file
            if (taskObjects.AttachmentRDO != null)
            {
                taskObjects.AttachmentRDO.SaveAsFile(attFileName);
            }
            else
            {
                taskObjects.Attachment.SaveAsFile(attFileName);
            }

            try
            {
            PagePrintSettings pagePrintSettings = new PagePrintSettings();

            var printerSettings = new System.Drawing.Printing.PrinterSettings();
            pagePrintSettings.AssignFromPageSettings(printerSettings);
            taskData.PrintSettings.AssignToPageSettings(printerSettings);

            // Printing itself uses taskData.PrinterName in the routines below; this
            // PrinterSettings object only serves the validity check and the restore of the
            // snapshot.
            if (!printerSettings.IsValid)
            {
                string printerName = printerSettings.PrinterName;
                pagePrintSettings.AssignToPageSettings(printerSettings);
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                if (Options.Instance.Processing.ShowMessages)
                {
                    System.Windows.Forms.MessageBox.Show(string.Format(SharedGlobalStringsV1.XIstKeinGültigerDrucker, printerName));
                }
                return;
            }

            // print
            try
            {
                string ext = System.IO.Path.GetExtension(attFileName);

                // The extension is compared in lower case, so ".PDF" and ".pdf" both take the PDF
                // route.
                switch (ext.ToLower())
                {
                    case ".pdf":
                        PrintPdfFile(taskObjects, attFileName, taskData);
                        break;

                    case ".htm":
                    case ".html":
                    case ".doc":
                    case ".docx":
                    case ".odt":
                    case ".rtf":
                        PrintWithWord(taskObjects, attFileName, taskData);
                        break;

                    case ".odp":
                    case ".ppt":
                    case ".pptx":
                        PrintWithPowerPoint(taskObjects, attFileName, taskData);
                        break;

                    case ".ods":
                    case ".xls":
                    case ".xlsx":
                        PrintWithExcel(taskObjects, attFileName, taskData);
                        break;

                    case ".bmp":
                    case ".gif":
                    case ".jpg":
                    case ".jpeg":
                    case ".png":
                    case ".tif":
                    case ".tiff":
                        // Image printing goes through the Windows default printer. The default is
                        // switched to the task's printer only when it differs and a WMI printer of
                        // that name exists, and defaultPrinterChanged records whether a switch
                        // back is needed.
                        string defaultPrinterName = GetDefaultPrinterName();
                        bool defaultPrinterChanged = (defaultPrinterName != taskData.PrinterName) && SetDefaultPrinter(taskData.PrinterName);
                        try
                        {
                            PrintImageFile(taskObjects, attFileName, taskData);
                            System.Threading.Thread.Sleep(3000); // wait for printer driver
                        }
                        catch (Exception)
                        {
                            // On failure the original default printer is restored before the
                            // exception is rethrown to the catch below, which sets Error.
                            if (defaultPrinterChanged)
                            {
                                SetDefaultPrinter(defaultPrinterName);
                            }
                            throw;
                        }

                        // After success the original default is restored, but only after the
                        // 3-second wait above has let the job reach the driver.
                        if (defaultPrinterChanged)
                        {
                            SetDefaultPrinter(defaultPrinterName);
                        }

                        break;

                    // Any extension not listed, for example ".txt" or ".csv", is opened as text by
                    // Word with the task's plain-text font.
                    default:
                        PrintTextFile(taskObjects, attFileName, taskData);
                        break;
                }

                // Success is set once the chosen route returns without throwing; the PowerPoint
                // and Excel routes can return early without printing and still reach this line.
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
            }
            catch (Exception ex)
            {
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                if (Options.Instance.Processing.ShowMessages)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }

                pagePrintSettings.AssignToPageSettings(printerSettings);

            }
            catch (Exception ex)
            {
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                if (Options.Instance.Processing.ShowMessages)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the mail to htmFileName as HTML. Only an RDO item whose body is already HTML is
        /// saved directly. Every other item, including every Outlook object model item because its
        /// format is never read, is saved as a .msg file, reloaded through CreateItemFromTemplate,
        /// switched to an HTML body and saved as HTML.
        /// </summary>
        private static void SaveAsHtmlFile(SyreTo.Classes.TaskObjects taskObjects, string htmFileName, TaskDataPrint taskData)
        {
            OlBodyFormat bodyFormat = OlBodyFormat.olFormatUnspecified;
            if (taskObjects.EMailRDO != null)
            {
                bodyFormat = (OlBodyFormat)taskObjects.EMailRDO.BodyFormat;
            }

            if (bodyFormat != Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML)
            {
                // The .msg temp file has a fixed name like the HTML one and is deleted after the
                // conversion.
                string msgFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "IXDEVOFilePrinter_Temp.msg");
                if (taskObjects.EMailRDO != null)
                {
                    taskObjects.EMailRDO.SaveAs(msgFileName);
                }
                else
                {
                    taskObjects.EMail.SaveAs(msgFileName);
                }

                Application app = (Application)taskObjects.OutlookApplication;

                // CreateItemFromTemplate builds a new unsaved item from the .msg file, so the
                // format change below never touches the original mail.
                MailItem mailItemTemp = (MailItem)app.CreateItemFromTemplate(msgFileName);
                try
                {
                    // Failures setting this MAPI property are swallowed, so the conversion
                    // continues either way.
                    mailItemTemp.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003", 0);
                }
                catch { }

                mailItemTemp.BodyFormat = OlBodyFormat.olFormatHTML;
                mailItemTemp.SaveAs(htmFileName, Microsoft.Office.Interop.Outlook.OlSaveAsType.olHTML);

                try
                {
                    System.IO.File.Delete(msgFileName);
                }
                catch (Exception ex)
                {
                    ErrorLog.Instance.Add(new ErrorLogItem(ex));
                }
                return;
            }
            else
            {
                // Direct save for an RDO item whose body is HTML; the casts and SaveAs overloads
                // mirror the conversion branch.
                if (taskObjects.EMailRDO != null)
                {
                    taskObjects.EMailRDO.SaveAs(htmFileName, Microsoft.Office.Interop.Outlook.OlSaveAsType.olHTML);
                    return;
                }
                else
                {
                    taskObjects.EMail.SaveAs(htmFileName, Microsoft.Office.Interop.Outlook.OlSaveAsType.olHTML);
                    return;
                }
            }
        }

        /// <summary>
        /// Makes the first WMI Win32_Printer whose Name equals the argument, ignoring case, the
        /// Windows default printer. Returns true when a printer matched and false when none did.
        /// </summary>
        public static bool SetDefaultPrinter(string defaultPrinterName)
        {
            bool result = false;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher ("SELECT * FROM Win32_Printer"))
            {
                using (ManagementObjectCollection instances = searcher.Get())
                {
                    foreach (ManagementObject m in instances)
                    {
                        // The comparison ignores case, so "hp laser" matches "HP Laser".
                        if (String.Compare(m["Name"].ToString(), defaultPrinterName, true) == 0)
                        {
                            m.InvokeMethod("SetDefaultPrinter", null, null);
                            return true;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the Name of the first WMI printer whose Default property is true, or null when
        /// none is marked default.
        /// </summary>
        public static string GetDefaultPrinterName()
        {
            ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_Printer"));
            foreach (ManagementObject printOut in objectSearcher.Get())
            {
                // The nullable cast treats a missing or null Default value as not default instead
                // of throwing.
                if ((bool?)printOut["Default"] == true)
                {
                    return printOut["Name"] as string;
                }
            }
            return null;
        }

        /// <summary>
        /// Handles .htm, .html, .doc, .docx, .odt and .rtf attachments by opening them in Word and
        /// exporting them to PDF. Unlike PrintMessage, it keeps the document's own page setup. Its
        /// exceptions are not caught here, so they reach PrintAttachment's catch.
        /// </summary>
        private static void PrintWithWord(SyreTo.Classes.TaskObjects taskObjects, string path, TaskDataPrint taskData)
        {
            // The PDF is written next to the source file with ".pdf" appended, so "a.docx" becomes
            // "a.docx.pdf".
            string pdfPath = path + ".pdf";
            Microsoft.Office.Interop.Word.Application ActiveApp = taskObjects.WordApplication;

            Thread.Sleep(AppData.GetWordPause());

            Microsoft.Office.Interop.Word.Documents Doc = ActiveApp.Documents;
            _Document doc = Doc.Open(path, Visible: false);

            Thread.Sleep(AppData.GetWordPause());

            doc.ExportAsFixedFormat(pdfPath, WdExportFormat.wdExportFormatPDF, false, WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange.wdExportAllDocument, 1, 1, WdExportItem.wdExportDocumentContent, false, true, WdExportCreateBookmarks.wdExportCreateNoBookmarks, true, true, false);

            Thread.Sleep(AppData.GetWordPause());

            // close 
            object saveOption = WdSaveOptions.wdDoNotSaveChanges;
            object originalFormat = Type.Missing;
            object routeDocument = Type.Missing;
            doc.Close(ref saveOption, ref originalFormat, ref routeDocument);

            PrintPdfFile(taskObjects, pdfPath, taskData);
        }

        /// <summary>
        /// Converts a presentation to PDF with a new PowerPoint instance, closes the presentation,
        /// quits PowerPoint and then prints the PDF.
        /// </summary>
        private static void PrintWithPowerPoint(SyreTo.Classes.TaskObjects taskObjects, string path, TaskDataPrint taskData)
        {
            string pdfPath = path + ".pdf";

            try
            {
                // When the PowerPoint ProgID is not registered, the method returns without
                // printing or setting an error. When the lookup itself throws, the error is logged
                // and the code still tries to start PowerPoint below.
                if (Type.GetTypeFromProgID("PowerPoint.Application") == null)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            var pptApplication = new Microsoft.Office.Interop.PowerPoint.Application();
            var pptPresentation = pptApplication.Presentations.Open(path, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoFalse);
            pptPresentation.Application.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
            pptPresentation.Application.DisplayDocumentInformationPanel = false;
            pptPresentation.Application.DisplayAlerts = Microsoft.Office.Interop.PowerPoint.PpAlertLevel.ppAlertsNone;

            // Exports all slides, one per page, with screen intent and without hidden slides;
            // alerts and the information panel are turned off just before so no dialog blocks the
            // export.
            pptPresentation.ExportAsFixedFormat(pdfPath, Microsoft.Office.Interop.PowerPoint.PpFixedFormatType.ppFixedFormatTypePDF, Microsoft.Office.Interop.PowerPoint.PpFixedFormatIntent.ppFixedFormatIntentScreen, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Interop.PowerPoint.PpPrintHandoutOrder.ppPrintHandoutVerticalFirst, Microsoft.Office.Interop.PowerPoint.PpPrintOutputType.ppPrintOutputSlides, Microsoft.Office.Core.MsoTriState.msoFalse, null, Microsoft.Office.Interop.PowerPoint.PpPrintRangeType.ppPrintAll, "", false, true, true, true, false);

            pptPresentation.Close();

            pptApplication.Quit();

            PrintPdfFile(taskObjects, pdfPath, taskData);
        }

        /// <summary>
        /// Converts a workbook to PDF with a new Excel instance after forcing every worksheet to
        /// one page wide in the task's orientation, then quits Excel, releases the COM object and
        /// prints the PDF.
        /// </summary>
        private static void PrintWithExcel(SyreTo.Classes.TaskObjects taskObjects, string path, TaskDataPrint taskData)
        {
            string pdfPath = path + ".pdf";

            try
            {
                if (Type.GetTypeFromProgID("Excel.Application") == null)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            var excelApplication = new Microsoft.Office.Interop.Excel.Application();
            var workbook = excelApplication.Workbooks.Open(path);
            workbook.Application.ScreenUpdating = false;
            workbook.Application.DisplayAlerts = false;
            workbook.Application.DisplayDocumentActionTaskPane = false;

            // OfType skips chart sheets and anything else in Worksheets that is not a Worksheet.
            foreach (var worksheet in workbook.Worksheets.OfType<Worksheet>())
            {
                worksheet.PageSetup.Orientation = taskData.PrintSettings.Landscape ? XlPageOrientation.xlLandscape : XlPageOrientation.xlPortrait;
                // Zoom must be false for the FitToPages settings to take effect. FitToPagesTall =
                // false lets each sheet run over as many pages as it needs in height while staying
                // one page wide.
                worksheet.PageSetup.Zoom = false;
                worksheet.PageSetup.FitToPagesWide = 1;
                worksheet.PageSetup.FitToPagesTall = false;
            }

            // Only the target type and path are given; the other export arguments take Excel's
            // defaults.
            workbook.ExportAsFixedFormat(Microsoft.Office.Interop.Excel.XlFixedFormatType.xlTypePDF, pdfPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            workbook.Close(Type.Missing, Type.Missing, Type.Missing);
            excelApplication.Quit();
            if (excelApplication != null)
            {
                Marshal.FinalReleaseComObject(excelApplication);
            }

            PrintPdfFile(taskObjects, pdfPath, taskData);
        }

        /// <summary>
        /// Prints a PDF to taskData.PrinterName through the Debenu PDF library's custom printer.
        /// Any exception is caught, logged and stored in ErrorMessage without changing
        /// ProcessStatus, so callers see it only through ErrorMessage.
        /// </summary>
        private static void PrintPdfFile(SyreTo.Classes.TaskObjects taskObjects, string path, TaskDataPrint taskData)
        {
            try
            {
                // print
                PDFLibrary pdfLibrary = null;
                // The native library DLL is chosen to match the process bitness, because a 64-bit
                // process cannot load the 32-bit DLL or the other way round.
                if (Environment.Is64BitProcess)
                {
                    pdfLibrary = new PDFLibrary("DebenuPDFLibrary64DLL1212.dll");
                }
                else
                {
                    pdfLibrary = new PDFLibrary("DebenuPDFLibraryDLL1212.dll");
                }

                // The renderer DLL is swapped only when the AGG renderer option is set. The check
                // that follows compares the value SelectRenderer returns with the one requested
                // and shows a message on mismatch regardless of ShowMessages, then carries on
                // printing.
                if (Options.Instance.Processing.PDFRenderer == Options.OptionsProcessing.PDFRenderers.AGG)
                {
                    if (Environment.Is64BitProcess)
                    {
                        pdfLibrary.SetDPLRFileName("DebenuPDFRenderer64DLL1212.dll");
                    }
                    else
                    {
                        pdfLibrary.SetDPLRFileName("DebenuPDFRendererDLL1212.dll");
                    }

                    int result = pdfLibrary.SelectRenderer(3);
                    if (result != 3)
                    {
                        System.Windows.Forms.MessageBox.Show(SharedGlobalStringsV1.FehlerBeimLadenDesPDFRenderers);
                    }
                }

                // Nothing is printed unless UnlockKey returns 1. On any other result a message is
                // shown only when ShowMessages is on, and the method ends without touching
                // ErrorMessage.
                if (pdfLibrary.UnlockKey(Cryptography.DecryptFromByteArray(Cryptography.GetBytesFromHexString("<PDF_LIBRARY_UNLOCK_KEY_HEX>"), "DebenuPDFLibraryDLL1212.dll")) == 1)
                {
                    pdfLibrary.LoadFromFile(path, "");
                    // The printer name comes from the task data; the returned ID addresses this
                    // custom printer in every setup and print call below.
                    string strPrinterID = pdfLibrary.NewCustomPrinter(taskData.PrinterName);

                    var pageRange = taskData.PrintSettings.PageRange;

                    // The values passed are copies, a DPI value, colour as 2 or 1, the absolute
                    // duplex value, collate as 1 or 0, and orientation as 2 or 1. For a Custom
                    // resolution the larger of X and Y is used; otherwise Kind + 5 is used, so
                    // High (-4) gives 1 and Draft (-1) gives 4.
                    pdfLibrary.SetupCustomPrinter(strPrinterID, 4, taskData.PrintSettings.Copies);
                    // Convert PrinterResolution to DPI
                    pdfLibrary.SetupCustomPrinter(strPrinterID, 5, taskData.PrintSettings.PrinterResolution.Kind == PrinterResolutionKind.Custom ? (int)Math.Max(taskData.PrintSettings.PrinterResolution.X, taskData.PrintSettings.PrinterResolution.Y) : (int)taskData.PrintSettings.PrinterResolution.Kind + 5);
                    pdfLibrary.SetupCustomPrinter(strPrinterID, 6, taskData.PrintSettings.Color ? 2 : 1);
                    // Math.Abs maps Duplex.Default (-1) to 1, the same value as Simplex; Vertical
                    // and Horizontal pass through as 2 and 3.
                    pdfLibrary.SetupCustomPrinter(strPrinterID, 7, Math.Abs((int)taskData.PrintSettings.Duplex));
                    pdfLibrary.SetupCustomPrinter(strPrinterID, 8, taskData.PrintSettings.Collate ? 1 : 0);
                    pdfLibrary.SetupCustomPrinter(strPrinterID, 11, taskData.PrintSettings.Landscape ? 2 : 1);

                    // A page range of All prints the whole document. Any other range is turned
                    // into a page list by GetPages, which is given the loaded document's page
                    // count.
                    if (pageRange.Range == PageRangeRange.All)
                    {
                        pdfLibrary.PrintDocument(strPrinterID, 0, pdfLibrary.PageCount(), pdfLibrary.PrintOptions(1, 1, Path.GetFileName(path)));
                    }
                    else
                    {
                        pdfLibrary.PrintPages(strPrinterID, taskData.PrintSettings.PageRange.GetPages(pdfLibrary.PageCount()), pdfLibrary.PrintOptions(1, 1, Path.GetFileName(path)));
                    }

                    // Waits three times the configured Word pause after sending the job, so the
                    // method returns only after the library has had time to spool it.
                    Thread.Sleep(AppData.GetWordPause() * 3);
                }
                else if (Options.Instance.Processing.ShowMessages)
                {
                    System.Windows.Forms.MessageBox.Show(SharedGlobalStringsV1.ProblemBeimInitialisierenenDerPpfDLL);
                }
            }
            catch (Exception ex)
            {
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                if (Options.Instance.Processing.ShowMessages)
                {
                    System.Windows.Forms.MessageBox.Show(SharedGlobalStringsV1.FehlerBeimLadenDerPpfDLL);
                }
                return;
            }
        }

        /// <summary>
        /// Prints an image on one page through a PrintDocument, because PrintPage never sets
        /// HasMorePages. The task's settings are copied into both the printer settings and the
        /// default page settings, and the page margins are set to zero.
        /// </summary>
        private static void PrintImageFile(SyreTo.Classes.TaskObjects taskObjects, string path, TaskDataPrint taskData)
        {
            PrintDocument document = new PrintDocument();

            taskData.PrintSettings.AssignToPageSettings(document.PrinterSettings);
            taskData.PrintSettings.AssignToPageSettings(document.DefaultPageSettings);
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            document.OriginAtMargins = false;
            document.DocumentName = taskData.AttachmentFileName;

            // Page sizes and hard margins are in hundredths of an inch, and the image's pixel size
            // is used directly in those units when it fits.
            document.PrintPage += delegate (object sender, PrintPageEventArgs args)
            {
                // The image is loaded again each time this handler runs and is disposed at its
                // end, so the file is released after each page.
                using (Image img = Image.FromFile(path))
                {
                    // The usable area is the paper size minus four times the hard margin. For A4
                    // at 827 wide with HardMarginX 25, printWidth is 827 - 100 = 727.
                    int printWidth = args.PageSettings.PaperSize.Width - (int)(args.PageSettings.HardMarginX * 4);
                    int printHeight = args.PageSettings.PaperSize.Height - (int)(args.PageSettings.HardMarginY * 4);

                    // An image that fits is drawn at its own size, offset by the hard margins,
                    // without scaling.
                    if ((img.Width <= printWidth) && (img.Height <= printHeight))
                    {
                        args.Graphics.DrawImage(img, new Rectangle((int)args.PageSettings.HardMarginX, (int)args.PageSettings.HardMarginY, img.Width, img.Height));
                        return;
                    }

                    // For a larger image, landscape is chosen when it is wider than tall, and the
                    // image is then stretched to the full usable rectangle, scaling width and
                    // height independently.
                    args.PageSettings.Landscape = img.Width > img.Height;

                    var rectPrint = new Rectangle((int)args.PageSettings.HardMarginX, (int)args.PageSettings.HardMarginY, args.PageSettings.PaperSize.Width - (int)(args.PageSettings.HardMarginX * 4), args.PageSettings.PaperSize.Height - (int)(args.PageSettings.HardMarginY * 4));
                    args.Graphics.DrawImage(img, rectPrint);
                    return;
                }
            };

            // Print sends the job synchronously; PrintAttachment then waits 3 seconds before
            // restoring the default printer.
            document.Print();
        }

        /// <summary>
        /// Opens any file without a recognised extension as text in Word, applies the task's
        /// plain-text font to the whole content, exports it to PDF and prints that PDF. The font
        /// change is not saved to the source file because the document is closed with
        /// wdDoNotSaveChanges.
        /// </summary>
        private static void PrintTextFile(SyreTo.Classes.TaskObjects taskObjects, string path, TaskDataPrint taskData)
        {
            string pdfPath = path + ".pdf";
            Microsoft.Office.Interop.Word.Application ActiveApp = taskObjects.WordApplication;

            Thread.Sleep(AppData.GetWordPause());

            Microsoft.Office.Interop.Word.Documents Doc = ActiveApp.Documents;
            _Document doc = Doc.Open(path, Visible: false);

            Thread.Sleep(AppData.GetWordPause());

            // The range covers the entire document content, from Content.Start to Content.End, so
            // every character gets the same font.
            object start = doc.Content.Start;
            object end = doc.Content.End;
            Range rng = doc.Range(ref start, ref end);
            rng.Select();
            rng.Font.Size = taskData.PlainTextFontSettings.Size;
            rng.Font.Name = taskData.PlainTextFontSettings.Name;
            // Each FontStyle flag is checked on its own, so Bold | Italic sets both Bold and
            // Italic to 1 and leaves StrikeThrough and Underline off.
            rng.Font.Bold = taskData.PlainTextFontSettings.Style.HasFlag(FontStyle.Bold) ? 1 : 0;
            rng.Font.Italic = taskData.PlainTextFontSettings.Style.HasFlag(FontStyle.Italic) ? 1 : 0;
            rng.Font.StrikeThrough = taskData.PlainTextFontSettings.Style.HasFlag(FontStyle.Strikeout) ? 1 : 0;
            rng.Font.Underline = taskData.PlainTextFontSettings.Style.HasFlag(FontStyle.Underline) ? WdUnderline.wdUnderlineSingle : WdUnderline.wdUnderlineNone;

            doc.ExportAsFixedFormat(pdfPath, WdExportFormat.wdExportFormatPDF, false, WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange.wdExportAllDocument, 1, 1, WdExportItem.wdExportDocumentContent, false, true, WdExportCreateBookmarks.wdExportCreateNoBookmarks, true, true, false);

            Thread.Sleep(AppData.GetWordPause());

            // close 
            object saveOption = WdSaveOptions.wdDoNotSaveChanges;
            object originalFormat = Type.Missing;
            object routeDocument = Type.Missing;
            doc.Close(ref saveOption, ref originalFormat, ref routeDocument);

            // The PDF path is the source path plus ".pdf", as in the other Word routes.
            PrintPdfFile(taskObjects, pdfPath, taskData);
        }
   }
}
