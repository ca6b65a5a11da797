/*
 * Prints an Outlook e-mail or one of its attachments to the printer described by a print task.
 * Print checks the mail and the attachment against the profile filter, then sends messages to
 * PrintMessage and attachments to PrintAttachment. PrintMessage goes from mail to .msg, then HTML,
 * then Word, then PDF. PrintAttachment writes the attachment, or a zip entry, to a temp file and
 * picks Word, PowerPoint, Excel, an image renderer or Word-as-text by extension; every branch
 * except the image one ends in PrintPdfFile. Each path saves the current printer settings, applies
 * the task's settings, restores the saved ones afterwards, and deletes its temp files. Results go
 * back through taskData.ProcessStatus and ErrorMessage.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using CysaVik.Classes;
using Decryption;
using Application = Microsoft.Office.Interop.Word.Application;
using Font = System.Drawing.Font;
using _Document = Microsoft.Office.Interop.Word._Document;
using _Workbook = Microsoft.Office.Interop.Excel._Workbook;
using PageSetup = Microsoft.Office.Interop.PowerPoint.PageSetup;

namespace CysaVik
{
    public class Printer
    {
        /// <summary>
        /// Returns true only when the task's status ends as Success. Any filter rejection, or an
        /// unsupported attachment extension, sets NoMatch. A task type that is neither Message nor
        /// Attachment leaves the status as it was.
        /// </summary>
        public static bool Print(TaskObjects taskObjects, TaskDataPrint taskData, bool allowNullAttachment)
        {
            // The mail filter runs first; the attachment filter runs only when the mail itself
            // passes, and its result is ANDed in. allowNullAttachment is passed through so message
            // tasks without an attachment can still pass.
            var valid = taskObjects.Profile.Filter.IsValidMail(taskObjects.EmailInfo);
            if (valid)
            {
                // When EMailRDO is set, the Redemption objects are checked. Otherwise the Outlook
                // object-model mail and attachment are used. The same split recurs throughout this
                // class.
                if (taskObjects.EMailRDO != null)
                {
                    valid &= taskObjects.Profile.Filter.IsValidAttachment(taskObjects.AttachmentRDO, taskObjects.Profile.EmbeddedMessageHandling, allowNullAttachment);
                }
                else
                {
                    valid &= taskObjects.Profile.Filter.IsValidAttachment(taskObjects.EMail, taskObjects.Attachment, taskObjects.Profile.EmbeddedMessageHandling, allowNullAttachment);
                }
            }

            if (valid)
            {
                if (taskData.Type == TaskDataPrint.Types.Message)
                {
                    PrintMessage(taskObjects, taskData);
                }
                else if (taskData.Type == TaskDataPrint.Types.Attachment)
                {
                    // The support check looks only at the extension of
                    // taskData.AttachmentFileName. For example, "archive.ZIP" is lowered to ".zip"
                    // and rejected, and a name with no extension is rejected too.
                    if (GetIsSupportedFileType(taskData))
                    {
                        PrintAttachment(taskObjects, taskData);
                    }
                    else
                    {
                        taskData.ProcessStatus = TaskData.TaskProcessStatus.NoMatch;
                    }
                }
            }
            else
            {
                taskData.ProcessStatus = TaskData.TaskProcessStatus.NoMatch;
            }

            // Runs on every path before the result is read, including after filter rejection.
            OutlookHelper.Collect();

            return (taskData.ProcessStatus == TaskData.TaskProcessStatus.Success);
        }

        public static void PrintMessage(TaskObjects taskObjects, TaskDataPrint taskData)
        {
            // The Stopwatch timestamp makes the temp names unique per call, and that unique id is
            // later used to find and delete leftover directories. The PDF name is the HTML name
            // plus ".pdf", e.g. "X.htm.pdf".
            string uniqueNameId = string.Format("IXDEVOPrinter_{0}_Temp", System.Diagnostics.Stopwatch.GetTimestamp());
            string htmlFileName = AppData.GetTempPath(uniqueNameId + ".htm");
            string pdfFileName = htmlFileName + ".pdf";

            try
            {
                SaveAsHtmlFile(taskObjects, htmlFileName, taskData);

                // new PrinterSettings() starts from the system default printer. Those values are
                // captured before the task's settings overwrite them, and they are written back on
                // the invalid-printer path and after printing.
                var originalPageSettings = new PagePrintSettings();
                PrinterSettings printerSettings = new PrinterSettings();
                originalPageSettings.AssignFromPageSettings(printerSettings);
                taskData.PrintSettings.AssignToPageSettings(printerSettings);
                // IsValid is false when the printer name from the task settings does not match an
                // installed printer. The originals are restored before returning, so the shared
                // settings are not left pointing at a missing printer.
                if (!printerSettings.IsValid)
                {
                    string printerName = printerSettings.PrinterName;
                    originalPageSettings.AssignToPageSettings(printerSettings);
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                    if (Options.Instance.Processing.ShowMessages)
                    {
                        MessageBox.Show(string.Format(SharedGlobalStrings.XIstKeinGültigerDrucker, printerName));
                    }

                    return;
                }

                try
                {
                    // Word is supplied by the caller through taskObjects and is not quit here;
                    // only the opened document is closed.
                    Application word = taskObjects.WordApplication;

                    Thread.Sleep(AppData.GetWordPause());
                    Documents wordDocuments = word.Documents;
                    object missing = System.Type.Missing;

                    object fileName = htmlFileName;
                    object confirmConversions = missing;
                    object readOnly = missing;
                    object addToRecentFiles = missing;
                    object passwordDocument = missing;
                    object passwordTemplate = missing;
                    object revert = missing;
                    object writePasswordDocument = missing;
                    object writePasswordTemplate = missing;
                    object format = missing;
                    object encoding = missing;
                    // Every Open argument is Type.Missing except the file name and Visible=false,
                    // so the HTML opens as a hidden document with Word's defaults.
                    object visible = false;
                    object openAndRepair = missing;
                    object documentDirection = missing;
                    object noEncodingDialog = missing;
                    object xmlTransform = missing;
                    _Document wordDocument = wordDocuments.Open(ref fileName, ref confirmConversions, ref readOnly, ref addToRecentFiles, ref passwordDocument, ref passwordTemplate, ref revert, ref writePasswordDocument, ref writePasswordTemplate, ref format, ref encoding, ref visible, ref openAndRepair, ref documentDirection, ref noEncodingDialog, ref xmlTransform);
                    Thread.Sleep(AppData.GetWordPause());

                    // The page is forced to A4 with 0.4-inch margins (28.8 points each) and zero
                    // header and footer distances, whatever the HTML's own layout says.
                    wordDocument.PageSetup.PaperSize = WdPaperSize.wdPaperA4;
                    wordDocument.PageSetup.TopMargin = word.InchesToPoints(0.4F);
                    wordDocument.PageSetup.LeftMargin = word.InchesToPoints(0.4F);
                    wordDocument.PageSetup.BottomMargin = word.InchesToPoints(0.4F);
                    wordDocument.PageSetup.RightMargin = word.InchesToPoints(0.4F);
                    wordDocument.PageSetup.HeaderDistance = word.InchesToPoints(0);
                    wordDocument.PageSetup.FooterDistance = word.InchesToPoints(0);

                    // Message fonts are applied only when the task asks for custom settings,
                    // unlike PrintTextFile, which always applies its plain-text fonts.
                    if (taskData.UseCustomMessageFontSettings)
                    {
                        ApplyCustomFontSettingsToWordDocument(wordDocument, taskData.MessageFontSettings);
                    }

                    // Orientation is set before the image loop, so PageWidth there already
                    // reflects portrait or landscape.
                    wordDocument.PageSetup.Orientation = taskData.PrintSettings.Landscape ? WdOrientation.wdOrientLandscape : WdOrientation.wdOrientPortrait;

                    try
                    {
                        // Inline images wider than the text area are scaled down proportionally.
                        // If any shape access throws, the empty catch stops the loop, and the
                        // images not yet processed keep their size while printing continues.
                        foreach (InlineShape image in wordDocument.InlineShapes)
                        {
                            float maxImageWidth = wordDocument.PageSetup.PageWidth - wordDocument.PageSetup.LeftMargin - wordDocument.PageSetup.RightMargin;
                            if (image.Width > maxImageWidth)
                            {
                                // ScaleWidth and ScaleHeight are percentages. For example, A4
                                // portrait is about 595.3 pt wide; minus two 28.8 pt margins that
                                // leaves 537.7 pt. An 800 pt image then gets 537.7 / 800 × 100 ≈
                                // 67.2 on both axes.
                                float scale = maxImageWidth / image.Width * 100F;
                                image.ScaleWidth = scale;
                                image.ScaleHeight = scale;
                            }
                        }
                    }
                    catch
                    {
                    }

                    Thread.Sleep(AppData.GetWordPause());

                    // Exports the whole document as a print-optimized PDF. The 1, 1 page numbers
                    // are only used by Word for a From-To range, so they have no effect with
                    // wdExportAllDocument.
                    wordDocument.ExportAsFixedFormat(pdfFileName, WdExportFormat.wdExportFormatPDF, false, WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange.wdExportAllDocument, 1, 1, WdExportItem.wdExportDocumentContent, false, true, WdExportCreateBookmarks.wdExportCreateNoBookmarks, true, true, false, ref missing);
                    Thread.Sleep(AppData.GetWordPause());
                    wordDocument.Close(WdSaveOptions.wdDoNotSaveChanges, ref missing, ref missing);

                    // Success is set before PrintPdfFile so that it can lower the status to
                    // NoMatch for an unmatched page range. An exception there lands in the catch
                    // below and turns it into Error.
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                    PrintPdfFile(taskObjects, pdfFileName, taskData);

                    // The subject is stored as the task's file name only after printing returns
                    // without an exception.
                    if (taskObjects.EMailRDO != null)
                    {
                        taskData.AttachmentFileName = taskObjects.EMailRDO.Subject;
                    }
                    else
                    {
                        taskData.AttachmentFileName = taskObjects.EMail.Subject;
                    }
                }
                catch (Exception ex)
                {
                    taskData.ErrorMessage = ex.Message;
                    ErrorLog.Instance.Add(new ErrorLogItem(ex));
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                    if (Options.Instance.Processing.ShowMessages)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
                // Runs after both success and an inner failure; an exception before the inner try
                // skips this restore.
                originalPageSettings.AssignToPageSettings(printerSettings);
            }
            catch (Exception ex)
            {
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                if (Options.Instance.Processing.ShowMessages)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            // Cleanup runs whatever the outcome. Deleting a file that does not exist does not
            // throw in .NET, so a missing PDF is harmless.
            OutlookHelper.Collect();

            try
            {
                File.Delete(htmlFileName);
                File.Delete(pdfFileName);

                // Removes any directories whose names begin with this call's unique id, which the
                // HTML export may have written beside the .htm file. Failure to delete one
                // directory does not stop the others.
                foreach (string dir in Directory.EnumerateDirectories(AppData.GetTempDirectory(), uniqueNameId + "*"))
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        public static void PrintAttachment(TaskObjects taskObjects, TaskDataPrint taskData)
        {
            var fileName = taskData.AttachmentFileName;
            if (taskObjects.ZipEntry != null)
            {
                fileName = taskObjects.ZipEntry.FileName;
            }
            // A zip entry's own name takes precedence over the attachment name. GetFileName drops
            // any folder part, and the timestamp prefix keeps names unique; for example, entry
            // "docs/a.txt" becomes something like "123456789a.txt".
            fileName = System.Diagnostics.Stopwatch.GetTimestamp() + Path.GetFileName(fileName);
            var path = AppData.GetTempPath(fileName);

            // A name without an extension returns without printing or changing the status; no temp
            // file has been written yet at this point.
            if (!Path.HasExtension(path))
            {
                return;
            }

            try
            {
                // A file left over with the same name is removed first so that the save or
                // extraction starts fresh.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                // Zip entries are extracted fully into memory and then written to the temp path.
                // Flush(true) forces the data to disk before another application opens the file.
                if (taskObjects.ZipEntry != null)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        // If the entry is encrypted, we have to tell DotNetZip to use the correct password
                        if (taskObjects.ZipEntry.UsesEncryption)
                        {
                            taskObjects.ZipEntry.ExtractWithPassword(stream, AESEncryption.Decrypt(taskObjects.Profile.TaskPrint.ZipManager.Password, "<zip-password-salt>"));
                        }
                        else
                        {
                            taskObjects.ZipEntry.Extract(stream);
                        }

                        // FileMode.Create truncates or creates the file, so the stream's whole
                        // buffer becomes the file's content.
                        using (FileStream outfile = new FileStream(path, FileMode.Create, FileAccess.Write))
                        {
                            stream.WriteTo(outfile);
                            outfile.Flush(true);
                            outfile.Close();
                        }
                        stream.Close();
                    }
                }
                else
                {
                    // Attachments are saved through Redemption when that object is present,
                    // otherwise through the Outlook object model.
                    if (taskObjects.AttachmentRDO != null)
                    {
                        taskObjects.AttachmentRDO.SaveAsFile(path);
                    }
                    else
                    {
                        taskObjects.Attachment.SaveAsFile(path);
                    }
                }

                // Same save/apply/validate/restore pattern as PrintMessage. On an invalid printer,
                // the temp attachment file is also deleted before returning.
                var originalPageSettings = new PagePrintSettings();
                PrinterSettings printerSettings = new PrinterSettings();
                originalPageSettings.AssignFromPageSettings(printerSettings);
                taskData.PrintSettings.AssignToPageSettings(printerSettings);
                if (!printerSettings.IsValid)
                {
                    string printerName = printerSettings.PrinterName;
                    originalPageSettings.AssignToPageSettings(printerSettings);
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                    if (Options.Instance.Processing.ShowMessages)
                    {
                        MessageBox.Show(string.Format(SharedGlobalStrings.XIstKeinGültigerDrucker, printerName));
                    }

                    File.Delete(path);
                    return;
                }

                try
                {
                    // Success is assumed before dispatch. The handlers can lower it to NoMatch
                    // (page range) or leave it for the catch to set Error.
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                    // Extension matching is case-insensitive. PDFs print directly; Office formats
                    // are converted to PDF first; images are drawn with System.Drawing; any other
                    // extension is opened by Word as text.
                    switch (Path.GetExtension(path).ToLower())
                    {
                        case ".pdf":
                            PrintPdfFile(taskObjects, path, taskData);
                            break;
                        case ".htm":
                        case ".html":
                        case ".doc":
                        case ".docx":
                        case ".docm":
                        case ".odt":
                        case ".rtf":
                            PrintWithWord(taskObjects, path, taskData);
                            break;
                        case ".odp":
                        case ".ppt":
                        case ".pptx":
                        case ".pptm":
                            PrintWithPowerPoint(taskObjects, path, taskData);
                            break;
                        case ".ods":
                        case ".xls":
                        case ".xlsx":
                        case ".xlsm":
                            PrintWithExcel(taskObjects, path, taskData);
                            break;
                        case ".bmp":
                        case ".gif":
                        case ".jpg":
                        case ".jpeg":
                        case ".png":
                        case ".tif":
                        case ".tiff":
                            // Image printing temporarily makes the task's printer the Windows
                            // default. defaultPrinterSet is true only when the names differ and
                            // SetDefaultPrinter found a matching printer, so restoring happens
                            // only when something was changed.
                            var defaultPrinterName = GetDefaultPrinterName();
                            var defaultPrinterSet = (defaultPrinterName != taskData.PrinterName) && SetDefaultPrinter(taskData.PrinterName);
                            try
                            {
                                PrintImageFile(taskObjects, path, taskData);
                                // Waits three seconds after the print call before the previous
                                // default printer is restored below.
                                Thread.Sleep(3000);
                            }
                            catch (Exception)
                            {
                                // On failure, the previous default is restored before the
                                // exception is rethrown to the outer catch, which records Error.
                                if (defaultPrinterSet)
                                {
                                    SetDefaultPrinter(defaultPrinterName);
                                }
                                throw;
                            }
                            if (defaultPrinterSet)
                            {
                                SetDefaultPrinter(defaultPrinterName);
                            }
                            break;
                        // Unlisted extensions, such as .txt or .csv, go through Word.
                        default:
                            PrintTextFile(taskObjects, path, taskData);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    taskData.ErrorMessage = ex.Message;
                    ErrorLog.Instance.Add(new ErrorLogItem(ex));
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                    if (Options.Instance.Processing.ShowMessages)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
                // Restores the captured default-printer settings after dispatch, whether or not a
                // handler threw.
                originalPageSettings.AssignToPageSettings(printerSettings);
            }
            catch (Exception ex)
            {
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                if (Options.Instance.Processing.ShowMessages)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            OutlookHelper.Collect();

            // Runs after both success and failure. For PDF attachments the PDF library is released
            // before the file is deleted. The path + ".pdf" file is deleted unconditionally
            // because the converters write their output there.
            try
            {
                if (File.Exists(path))
                {
                    if (Path.GetExtension(path).ToLower() == ".pdf")
                    {
                        Patagames.Pdf.Net.PdfCommon.Release();
                    }
                    File.Delete(path);
                }
                File.Delete(path + ".pdf");
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        /// <summary>
        /// Returns false for a missing or whitespace extension and for any extension in the list
        /// below. Everything else is treated as printable and left to PrintAttachment's dispatch.
        /// </summary>
        private static bool GetIsSupportedFileType(TaskDataPrint taskData)
        {
            string extension = System.IO.Path.GetExtension(taskData.AttachmentFileName).ToLower();
            // Covers archives, executables, media, signatures and mail or calendar formats.
            // Comparison is exact against the lowered extension, so ".TAR" matches and ".tar.gz"
            // is seen only as ".gz".
            string[] unsupportedFileTypes = { ".reg", ".hlp", ".chm", ".latex", ".bin", ".swf", ".cab", ".psd", ".p7s", ".p7m", ".exe", ".dll", ".zip", ".7z", ".gz", ".rar", ".z", ".gtar", ".tar", ".mp3", ".wav",
                                              ".wave", ".mpg", ".mpeg", ".mpe", ".avi", ".mp4", ".3gp", ".ogg", ".ogv", ".webm", ".movie", ".viv", ".vivo", ".qt", ".mov", ".dvi", ".vcf", ".ics", ".msg", ".eml", ".emlx"};

            return ((!string.IsNullOrWhiteSpace(extension)) && (!unsupportedFileTypes.Contains(extension)));
        }

        /// <summary>
        /// Produces the HTML that PrintMessage opens in Word. It first saves the mail as a .msg
        /// file, then re-opens that file through Redemption or Outlook and saves it as HTML.
        /// </summary>
        private static void SaveAsHtmlFile(TaskObjects taskObjects, string htmFileName, TaskDataPrint taskData)
        {
            // The .msg temp name is fixed, not unique, so each call overwrites the previous file
            // and deletes it at the end.
            string msgFileName = AppData.GetTempPath("IXDEVOFilePrinter_Temp.msg");
            if (taskObjects.EMailRDO != null)
            {
                taskObjects.EMailRDO.SaveAs(msgFileName);
            }
            else
            {
                taskObjects.EMail.SaveAs(msgFileName);
            }

            // With embedded images on, Redemption writes the pictures into the HTML itself. The
            // temporary message object created from the .msg is deleted afterwards.
            if (Options.Instance.Processing.EmbedImagesInHTMLFiles)
            {
                var mail = taskObjects.Session.GetMessageFromMsgFile(msgFileName, false);
                mail.SaveAs(htmFileName, Redemption.rdoSaveAsType.olHTMLEmbeddedImages);
                mail.Delete();
            }
            else
            {
                // Otherwise Outlook builds a new item from the .msg as a template and saves it as
                // plain HTML.
                dynamic mailItem = taskObjects.OutlookApplication.CreateItemFromTemplate(msgFileName);
                try
                {
                    // Sets that MAPI property to 0 before saving. Any failure is ignored so that
                    // the HTML is still written.
                    mailItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003", 0);
                }
                catch
                {
                }
                mailItem.SaveAs(htmFileName, Microsoft.Office.Interop.Outlook.OlSaveAsType.olHTML);
            }

            // Failure to delete the .msg is logged and does not affect the print result.
            try
            {
                File.Delete(msgFileName);
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        /// <summary>
        /// Looks the printer up through WMI's Win32_Printer class. Names are compared
        /// case-insensitively, and the first match has its SetDefaultPrinter method invoked.
        /// Returns false if no printer name matches.
        /// </summary>
        public static bool SetDefaultPrinter(string defaultPrinterName)
        {
            using (ManagementObjectSearcher wcQuery = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
            {
                using (ManagementObjectCollection col = wcQuery.Get())
                {
                    foreach (ManagementObject printer in col)
                    {
                        if (string.Compare(printer["Name"].ToString(), defaultPrinterName, true) == 0)
                        {
                            printer.InvokeMethod("SetDefaultPrinter", null, null);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the Name of the first Win32_Printer whose Default flag is true, or null when
        /// none is marked default.
        /// </summary>
        public static string GetDefaultPrinterName()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_Printer")))
            using (ManagementObjectCollection printers = searcher.Get())
            {
                foreach (ManagementObject printer in printers)
                {
                    // A missing Default value casts to a null bool?, which GetValueOrDefault
                    // treats as false.
                    if (((bool?)printer["Default"]).GetValueOrDefault())
                    {
                        return printer["Name"] as string;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Converts a Word-readable attachment to "&lt;path&gt;.pdf" in the caller's Word instance
        /// and prints that PDF.
        /// </summary>
        private static void PrintWithWord(TaskObjects taskObjects, string path, TaskDataPrint taskData)
        {
            string newPath = path + ".pdf";

            Application word = taskObjects.WordApplication;

            Document doc = null;
            // The finally closes the document without saving even if opening or exporting fails.
            // On failure the exception propagates and the PDF is never printed.
            try
            {

                Thread.Sleep(AppData.GetWordPause());
                Documents wordDocuments = word.Documents;
                object missing = System.Type.Missing;

                object fileName = path;
                object confirmConversions = missing;
                object readOnly = missing;
                object addToRecentFiles = missing;
                object passwordDocument = missing;
                object passwordTemplate = missing;
                object revert = missing;
                object writePasswordDocument = missing;
                object writePasswordTemplate = missing;
                object format = missing;
                object encoding = missing;
                object visible = false;
                object openAndRepair = missing;
                object documentDirection = missing;
                object noEncodingDialog = missing;
                object xmlTransform = missing;
                doc = wordDocuments.Open(ref fileName, ref confirmConversions, ref readOnly, ref addToRecentFiles, ref passwordDocument, ref passwordTemplate, ref revert, ref writePasswordDocument, ref writePasswordTemplate, ref format, ref encoding, ref visible, ref openAndRepair, ref documentDirection, ref noEncodingDialog, ref xmlTransform);

                Thread.Sleep(AppData.GetWordPause());

                // Only the orientation is changed here; paper size and margins stay as stored in
                // the document.
                doc.PageSetup.Orientation = taskData.PrintSettings.Landscape ? WdOrientation.wdOrientLandscape : WdOrientation.wdOrientPortrait;

                Thread.Sleep(AppData.GetWordPause());

                doc.ExportAsFixedFormat(newPath, WdExportFormat.wdExportFormatPDF, false, WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange.wdExportAllDocument, 1, 1, WdExportItem.wdExportDocumentContent, false, true, WdExportCreateBookmarks.wdExportCreateNoBookmarks, true, true, false, ref missing);

                Thread.Sleep(AppData.GetWordPause());
            }
            finally
            {
                if (doc != null)
                {
                    object missing = System.Type.Missing;
                    doc.Close(WdSaveOptions.wdDoNotSaveChanges, ref missing, ref missing);
                }
            }

            PrintPdfFile(taskObjects, newPath, taskData);
        }

        /// <summary>
        /// Converts a presentation to PDF in a new PowerPoint instance, which is quit in the
        /// finally block, and then prints the PDF.
        /// </summary>
        private static void PrintWithPowerPoint(TaskObjects taskObjects, string path, TaskDataPrint taskData)
        {
            string newPath = path + ".pdf";

            try
            {
                // When the PowerPoint interop type cannot be resolved, the exception is logged
                // into ErrorMessage, and creating the application below is still attempted.
                Type type = typeof(Microsoft.Office.Interop.PowerPoint.Application);
                if (type == null)
                {
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                    return;
                }
            }
            catch (Exception ex)
            {
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            Microsoft.Office.Interop.PowerPoint.Application powerPoint = new Microsoft.Office.Interop.PowerPoint.Application();

            Microsoft.Office.Interop.PowerPoint.Presentation doc = null;
            try
            {
                Thread.Sleep(AppData.GetWordPause());
                // Opens without read-write prompts, untitled mode or a window (all three flags
                // false).
                doc = powerPoint.Presentations.Open(path, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);

                Thread.Sleep(AppData.GetWordPause());

                PageSetup pageSetup = doc.PageSetup;
                pageSetup.SlideOrientation = taskData.PrintSettings.Landscape ? Microsoft.Office.Core.MsoOrientation.msoOrientationHorizontal : Microsoft.Office.Core.MsoOrientation.msoOrientationVertical;
                pageSetup.NotesOrientation = taskData.PrintSettings.Landscape ? Microsoft.Office.Core.MsoOrientation.msoOrientationHorizontal : Microsoft.Office.Core.MsoOrientation.msoOrientationVertical;

                // Dialogs and the information panel are suppressed individually, so a property
                // missing in some PowerPoint versions does not abort the export.
                doc.PrintOptions.PrintInBackground = MsoTriState.msoTrue;
                doc.PrintOptions.FitToPage = MsoTriState.msoTrue;
                try
                {
                    doc.Application.DisplayDocumentInformationPanel = false;
                }
                catch
                {
                }
                try
                {
                    doc.Application.DisplayAlerts = Microsoft.Office.Interop.PowerPoint.PpAlertLevel.ppAlertsNone;
                }
                catch
                {
                }

                Thread.Sleep(AppData.GetWordPause());

                // Exports slides, not notes or handouts, for print intent, covering the whole
                // presentation without hidden slides.
                doc.ExportAsFixedFormat(newPath, Microsoft.Office.Interop.PowerPoint.PpFixedFormatType.ppFixedFormatTypePDF, Microsoft.Office.Interop.PowerPoint.PpFixedFormatIntent.ppFixedFormatIntentPrint, MsoTriState.msoFalse, Microsoft.Office.Interop.PowerPoint.PpPrintHandoutOrder.ppPrintHandoutVerticalFirst, Microsoft.Office.Interop.PowerPoint.PpPrintOutputType.ppPrintOutputSlides, MsoTriState.msoFalse, null, Microsoft.Office.Interop.PowerPoint.PpPrintRangeType.ppPrintAll, "", false, true, true, true, false, Type.Missing);

                Thread.Sleep(AppData.GetWordPause());
            }
            finally
            {
                if (doc != null)
                {
                    doc.Close();
                }
                // Quit runs even when opening failed, so the new PowerPoint process is not left
                // running.
                powerPoint.Quit();
            }

            PrintPdfFile(taskObjects, newPath, taskData);
        }

        /// <summary>
        /// Converts a workbook to PDF in a new Excel instance and prints it. The instance is quit
        /// and its COM object fully released in the finally block.
        /// </summary>
        private static void PrintWithExcel(TaskObjects taskObjects, string path, TaskDataPrint taskData)
        {
            string newPath = path + ".pdf";

            try
            {
                Type type = typeof(Microsoft.Office.Interop.Excel.Application);
                if (type == null)
                {
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                    return;
                }
            }
            catch (Exception ex)
            {
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();

            Microsoft.Office.Interop.Excel.Workbook doc = null;
            // creatingPDF becomes true only after the export and the pause finish. Printing from
            // the finally block therefore happens only for a completed export whose file exists.
            bool creatingPDF = false;
            try
            {
                Thread.Sleep(AppData.GetWordPause());
                doc = excel.Workbooks.Open(path);
                // Each UI setting is switched off in its own try, so one unsupported property does
                // not stop the others.
                try
                {
                    doc.Application.ScreenUpdating = false;
                }
                catch
                {
                }
                try
                {
                    doc.Application.DisplayAlerts = false;
                }
                catch
                {
                }
                try
                {
                    doc.Application.DisplayDocumentActionTaskPane = false;
                }
                catch
                {
                }

                Thread.Sleep(AppData.GetWordPause());
                // Every worksheet is set to the task orientation and fitted one page wide. Zoom
                // must be false for FitToPages to apply, and FitToPagesTall=false lets the sheet
                // run onto as many pages as its height needs.
                foreach (var sheet in doc.Worksheets.OfType<Microsoft.Office.Interop.Excel.Worksheet>())
                {
                    sheet.PageSetup.Orientation = taskData.PrintSettings.Landscape ? Microsoft.Office.Interop.Excel.XlPageOrientation.xlLandscape : Microsoft.Office.Interop.Excel.XlPageOrientation.xlPortrait;
                    sheet.PageSetup.Zoom = false;
                    sheet.PageSetup.FitToPagesWide = 1;
                    sheet.PageSetup.FitToPagesTall = false;
                }

                Thread.Sleep(AppData.GetWordPause());
                doc.ExportAsFixedFormat(Microsoft.Office.Interop.Excel.XlFixedFormatType.xlTypePDF, newPath);

                Thread.Sleep(AppData.GetWordPause());
                creatingPDF = true;
            }
            finally
            {
                if (doc != null)
                {
                    doc.Close();
                }
                excel.Quit();
                if (excel != null && Marshal.IsComObject(excel))
                {
                    Marshal.FinalReleaseComObject(excel);
                }
                // This runs in the finally, so an export exception still propagates after cleanup.
                // The PDF is printed only on the success path.
                if (creatingPDF && File.Exists(newPath))
                {
                    PrintPdfFile(taskObjects, newPath, taskData);
                }
            }
        }

        /// <summary>
        /// Prints a PDF file through the Patagames PDF library. The shared print settings are
        /// applied, page-size mode and page range are mapped, and a page range that does not fit
        /// the document sets NoMatch.
        /// </summary>
        private static void PrintPdfFile(TaskObjects taskObjects, string path, TaskDataPrint taskData)
        {
            // The library is initialized with a license key decrypted at run time. PrintAttachment
            // releases it after printing PDF attachments.
            Patagames.Pdf.Net.PdfCommon.Initialize(Cryptography.DecryptFromByteArray(Cryptography.GetBytesFromHexString("<encrypted-pdf-license-key-hex>"), "<pdf-license-key-password>"));

            // The PDF is loaded from a byte copy, so the file itself is not held open while
            // printing.
            Patagames.Pdf.Net.PdfDocument document = Patagames.Pdf.Net.PdfDocument.Load(File.ReadAllBytes(path));
            Patagames.Pdf.Net.Controls.WinForms.PdfPrintDocument pdfDoc = new Patagames.Pdf.Net.Controls.WinForms.PdfPrintDocument(document);
            // StandardPrintController prints without the WinForms progress dialog.
            pdfDoc.PrintController = new System.Drawing.Printing.StandardPrintController();
            pdfDoc.DocumentName = Path.GetFileName(path);

            // The printer is always taken from the task. Page settings and the size mode below are
            // applied only when presets do not ignore page settings.
            taskData.PrintSettings.AssignToPageSettings(pdfDoc.PrinterSettings);
            if (!Options.Instance.Presets.IgnorePageSettings)
            {
                taskData.PrintSettings.AssignToPageSettings(pdfDoc.DefaultPageSettings);
            }

            pdfDoc.AutoRotate = (taskData.PrintSettings.AutoRotateOption == PagePrintSettings.AutoRotateOptions.DoAutoRotate);
            pdfDoc.AutoCenter = taskData.PrintSettings.AutoCenterContent;
            PagePrintSettings.PrintSizeModeOptions printSizeModeOption = taskData.PrintSettings.PrintSizeModeOption;
            int customScaling = taskData.PrintSettings.ScalingInPercent;
            if (!Options.Instance.Presets.IgnorePageSettings)
            {
                switch (printSizeModeOption)
                {
                    case PagePrintSettings.PrintSizeModeOptions.Fit:
                        pdfDoc.PrintSizeMode = Patagames.Pdf.Net.Controls.WinForms.PrintSizeMode.Fit;
                        break;
                    case PagePrintSettings.PrintSizeModeOptions.ActualSize:
                        pdfDoc.PrintSizeMode = Patagames.Pdf.Net.Controls.WinForms.PrintSizeMode.ActualSize;
                        break;
                    case PagePrintSettings.PrintSizeModeOptions.CustomScale:
                        pdfDoc.PrintSizeMode = Patagames.Pdf.Net.Controls.WinForms.PrintSizeMode.CustomScale;
                        pdfDoc.Scale = customScaling;
                        break;
                }
            }

            // For a limited range, GetPageRange is given the page count and returns false when it
            // cannot produce a range for this document. That case disposes both objects and
            // reports NoMatch instead of printing.
            if (taskData.PrintSettings.PageRange.Range != PageRange.Ranges.AllPages)
            {
                int pageFrom;
                int pageTo;
                if (taskData.PrintSettings.PageRange.GetPageRange(document.Pages.Count, out pageFrom, out pageTo))
                {
                    pdfDoc.PrinterSettings.PrintRange = PrintRange.SomePages;
                    pdfDoc.PrinterSettings.FromPage = pageFrom;
                    pdfDoc.PrinterSettings.ToPage = pageTo;
                }
                else
                {
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.NoMatch;
                    pdfDoc.Dispose();
                    document.Dispose();
                    return;
                }
            }
            else
            {
                // "All pages" is still sent as an explicit range; a 5-page PDF, for example,
                // prints pages 1 to 5.
                pdfDoc.PrinterSettings.PrintRange = PrintRange.SomePages;
                pdfDoc.PrinterSettings.FromPage = 1;
                pdfDoc.PrinterSettings.ToPage = document.Pages.Count;
            }

            // Both objects are disposed only after a normal Print; an exception from Print leaves
            // that to the caller's error handling.
            pdfDoc.Print();

            pdfDoc.Dispose();
            document.Dispose();
        }
        
        /// <summary>
        /// Prints an image file with System.Drawing. The PrintPage handler sizes and places the
        /// image, QueryPageSettings chooses the orientation per page, and multi-page images print
        /// one frame per print job.
        /// </summary>
        private static void PrintImageFile(TaskObjects taskObjects, string path, TaskDataPrint taskData)
        {
            PrintDocument printDocument = new PrintDocument();
            printDocument.PrintController = new System.Drawing.Printing.StandardPrintController();

            taskData.PrintSettings.AssignToPageSettings(printDocument.PrinterSettings);
            if (!Options.Instance.Presets.IgnorePageSettings)
            {
                taskData.PrintSettings.AssignToPageSettings(printDocument.DefaultPageSettings);
            }

            // Margins are zeroed so that placement depends only on the printer's hard margins
            // computed in the handler.
            printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            printDocument.OriginAtMargins = false;

            printDocument.DocumentName = taskData.AttachmentFileName;

            // The image is read from an in-memory copy of the bytes, so the temp file is not
            // locked while the image is in use.
            using (Image image = Image.FromStream(new MemoryStream(File.ReadAllBytes(path))))
            {
                var imageWidth = image.Width;
                var imageHeight = image.Height;
                bool autoRotate = (taskData.PrintSettings.AutoRotateOption == PagePrintSettings.AutoRotateOptions.DoAutoRotate);
                bool centerImage = taskData.PrintSettings.AutoCenterContent;
                var printSizeModeOption = taskData.PrintSettings.PrintSizeModeOption;
                var customScaling = taskData.PrintSettings.ScalingInPercent;
                // The handler captures imageWidth and imageHeight, reads them in pixels, and
                // reassigns them on each page. The Fit and CustomScale results are therefore
                // compared against page sizes in hundredths of an inch.
                printDocument.PrintPage += delegate (object sender, PrintPageEventArgs args)
                {
                    // PaperSize always reports portrait dimensions, so width and height are
                    // swapped for landscape. The usable area then subtracts four times each hard
                    // margin.
                    var pageWidth = args.PageSettings.Landscape ? (float)args.PageSettings.PaperSize.Height : args.PageSettings.PaperSize.Width;
                    var pageHeight = args.PageSettings.Landscape ? (float)args.PageSettings.PaperSize.Width : args.PageSettings.PaperSize.Height;
                    var imagePageWidth = pageWidth - (args.PageSettings.HardMarginX * 4);
                    var imagePageHeight = pageHeight - (args.PageSettings.HardMarginY * 4);

                    // Fit scales the image so that its height equals the page height, keeping the
                    // aspect ratio. For example, 600×900 on an A4 page 1169 tall gives a width of
                    // (int)(600 × 1169 / 900) = 779 and a height of 1169. CustomScale applies the
                    // percentage to the original size, and ActualSize keeps the pixel counts.
                    if (!Options.Instance.Presets.IgnorePageSettings && !taskData.PrintSettings.PrintImagesInActualSize)
                    {
                        switch (printSizeModeOption)
                        {
                            case PagePrintSettings.PrintSizeModeOptions.Fit:
                                imageWidth = (int)(imageWidth * (pageHeight / imageHeight));
                                imageHeight = (int)pageHeight;
                                break;
                            case PagePrintSettings.PrintSizeModeOptions.CustomScale:
                                imageWidth = (int)(image.Width * (customScaling / 100F));
                                imageHeight = (int)(image.Height * (customScaling / 100F));
                                break;
                        }
                    }

                    // When the image fits the usable area, it is drawn at its own size, offset by
                    // the hard margins, and centered in the usable area if requested.
                    if ((imageWidth <= imagePageWidth) && (imageHeight <= imagePageHeight))
                    {
                        var imageCoordinateX = centerImage ? args.PageSettings.HardMarginX + ((imagePageWidth - imageWidth) / 2F) : args.PageSettings.HardMarginX;
                        var imageCoordinateY = centerImage ? args.PageSettings.HardMarginY + ((imagePageHeight - imageHeight) / 2F) : args.PageSettings.HardMarginY;
                        var destRect = new RectangleF(imageCoordinateX, imageCoordinateY, imageWidth, imageHeight);
                        args.Graphics.DrawImage(image, destRect);
                    }
                    else
                    {
                        // Oversized images are shrunk by the larger of the width and height
                        // overflow ratios. For example, 1654×1169 on an 827×1169 page gives ratios
                        // 2 and 1, so the target is 827×584.5. CustomScale forces the ratio to 1
                        // and keeps the scaled size.
                        if (taskData.PrintSettings.ShrinkOversizedImages)
                        {
                            var widthRatio = imageWidth / pageWidth;
                            var heightRatio = imageHeight / pageHeight;
                            var ratio = Math.Max(widthRatio, heightRatio);
                            if (printSizeModeOption == PagePrintSettings.PrintSizeModeOptions.CustomScale)
                            {
                                ratio = 1F;
                            }
                            imagePageWidth = imageWidth / ratio;
                            imagePageHeight = imageHeight / ratio;
                        }

                        // The target rectangle is reduced again by four hard margins on each axis
                        // before drawing. Without shrinking, the usable page area is filled.
                        var destRect = new RectangleF(args.PageSettings.HardMarginX, args.PageSettings.HardMarginY, imagePageWidth - (args.PageSettings.HardMarginX * 4), imagePageHeight - (args.PageSettings.HardMarginY * 4));
                        args.Graphics.DrawImage(image, destRect);
                    }
                };

                // Runs before each page when auto-rotate is on. In Fit mode, any image wider than
                // tall prints landscape. Otherwise the image must also be wider than the portrait
                // page width, so 1200×800 turns landscape but 700×500 on an 827-wide page stays
                // portrait.
                printDocument.QueryPageSettings += delegate (object sender, QueryPageSettingsEventArgs args)
                {
                    if (autoRotate)
                    {
                        var pageWidth = args.PageSettings.Landscape ? args.PageSettings.PaperSize.Height : args.PageSettings.PaperSize.Width;
                        var pageHeight = args.PageSettings.Landscape ? args.PageSettings.PaperSize.Width : args.PageSettings.PaperSize.Height;
                        var marginX = args.PageSettings.HardMarginX;
                        var marginY = args.PageSettings.HardMarginY;

                        if (!Options.Instance.Presets.IgnorePageSettings && !taskData.PrintSettings.PrintImagesInActualSize && (taskData.PrintSettings.PrintSizeModeOption == PagePrintSettings.PrintSizeModeOptions.Fit))
                        {
                            args.PageSettings.Landscape = imageWidth > imageHeight;
                        }
                        else
                        {
                            args.PageSettings.Landscape = imageWidth > pageWidth && imageWidth > imageHeight;
                        }
                    }
                };

                // Formats that do not support page frames can throw here. The error is recorded
                // and the image prints as a single page.
                int frameCount = 1;
                try
                {
                    frameCount = image.GetFrameCount(FrameDimension.Page);
                }
                catch (Exception ex)
                {
                    taskData.ErrorMessage = ex.Message;
                    ErrorLog.Instance.Add(new ErrorLogItem(ex));
                }

                if (frameCount == 1)
                {
                    printDocument.Print();
                }
                else
                {
                    // Each frame is selected and printed as a separate job. The default
                    // orientation is set per frame from the current width and height when
                    // auto-rotate is on.
                    for (int i = 0; i < frameCount; ++i)
                    {
                        image.SelectActiveFrame(FrameDimension.Page, i);
                        if (autoRotate)
                        {
                            printDocument.DefaultPageSettings.Landscape = imageWidth > imageHeight;
                        }

                        printDocument.Print();
                    }
                }
            }

            printDocument.Dispose();
        }

        /// <summary>
        /// Handles every extension not matched in PrintAttachment. Word opens the file, the
        /// plain-text font settings are applied, and it is exported to "&lt;path&gt;.pdf" and
        /// printed.
        /// </summary>
        private static void PrintTextFile(TaskObjects taskObjects, string path, TaskDataPrint taskData)
        {
            string newPath = path + ".pdf";

            Application word = taskObjects.WordApplication;

            Thread.Sleep(AppData.GetWordPause());
            Documents wordDocuments = word.Documents;
            object missing = System.Type.Missing;

            object fileName = path;
            object confirmConversions = missing;
            object readOnly = missing;
            object addToRecentFiles = missing;
            object passwordDocument = missing;
            object passwordTemplate = missing;
            object revert = missing;
            object writePasswordDocument = missing;
            object writePasswordTemplate = missing;
            object format = missing;
            object encoding = missing;
            object visible = false;
            object openAndRepair = missing;
            object documentDirection = missing;
            object noEncodingDialog = missing;
            object xmlTransform = missing;
            _Document doc = wordDocuments.Open(ref fileName, ref confirmConversions, ref readOnly, ref addToRecentFiles, ref passwordDocument, ref passwordTemplate, ref revert, ref writePasswordDocument, ref writePasswordTemplate, ref format, ref encoding, ref visible, ref openAndRepair, ref documentDirection, ref noEncodingDialog, ref xmlTransform);

            Thread.Sleep(AppData.GetWordPause());

            // Plain-text fonts are applied unconditionally; zero size or a blank name leave Word's
            // defaults in place.
            ApplyCustomFontSettingsToWordDocument(doc, taskData.PlainTextFontSettings);

            doc.PageSetup.Orientation = taskData.PrintSettings.Landscape ? WdOrientation.wdOrientLandscape : WdOrientation.wdOrientPortrait;

            // Same all-document, print-optimized PDF export as the message path.
            doc.ExportAsFixedFormat(newPath, WdExportFormat.wdExportFormatPDF, false, WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange.wdExportAllDocument, 1, 1, WdExportItem.wdExportDocumentContent, false, true, WdExportCreateBookmarks.wdExportCreateNoBookmarks, true, true, false, ref missing);

            Thread.Sleep(AppData.GetWordPause());
            doc.Close(WdSaveOptions.wdDoNotSaveChanges, ref missing, ref missing);

            PrintPdfFile(taskObjects, newPath, taskData);
        }

        /// <summary>
        /// Applies the font settings to the whole document body. The range covers Content from
        /// start to end and is also selected in Word.
        /// </summary>
        private static void ApplyCustomFontSettingsToWordDocument(_Document wordDocument, BasicFontSettings fontSettings)
        {
            object start = wordDocument.Content.Start;
            object end = wordDocument.Content.End;
            Range range = wordDocument.Range(ref start, ref end);
            range.Select();

            // A size of 0 or less and a blank or whitespace name each leave the document's current
            // value unchanged.
            if (fontSettings.Size > 0)
            {
                range.Font.Size = fontSettings.Size;
            }

            if (!string.IsNullOrWhiteSpace(fontSettings.Name))
            {
                range.Font.Name = fontSettings.Name;
            }

            // Style flags only turn formatting on. Bold, italic, strikeout or underline already in
            // the document are never cleared when the flag is absent.
            if (fontSettings.Style.HasFlag(FontStyle.Bold))
            {
                range.Font.Bold = 1;
            }

            if (fontSettings.Style.HasFlag(FontStyle.Italic))
            {
                range.Font.Italic = 1;
            }

            if (fontSettings.Style.HasFlag(FontStyle.Strikeout))
            {
                range.Font.StrikeThrough = 1;
            }

            if (fontSettings.Style.HasFlag(FontStyle.Underline))
            {
                range.Font.Underline = WdUnderline.wdUnderlineSingle;
            }
        }
    }
}
