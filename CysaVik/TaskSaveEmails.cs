using System;
using System.Collections.Generic;
using Outlook = Microsoft.Office.Interop.Outlook;
using CysaVik;
using CysaVik.Classes;

namespace CysaVik
{
    /// <summary>
    /// Describes data for a task which saves emails as files.
    /// </summary>
    public class TaskSaveEmails : Task, Classes.CSV.IAddValuesForCSVExport
    {
        #region Properties,enums

        /// <summary>
        /// File types in which emails can be saved with this TaskSaveEmails.
        /// </summary>
        public enum FileTypes
        {
            /// <summary>
            /// The numeric values are exported to CSV as integers, so existing values must not be
            /// renumbered; add new types with new numbers.
            /// </summary>
            olTXT = 0,
            olRTF = 1,
            olTemplate = 2,
            olMSG = 3,
            olDoc = 4,
            olHTML = 5,
            olVCard = 6,
            olVCal = 7,
            olICal = 8,
            olMSGUnicode = 9,
            olMHTML = 10,
            olPdf = 11,
            olOriginal = 12,
            olMSGEncryptionRetained = 13,
            olMSGUnicodeEncryptionRetained = 14,
            olRFC822 = 15,
            olRFC822EncryptionRetained = 16,
        }

        /// <summary>
        /// The file type which the Email is saved in.
        /// </summary>
        public FileTypes FileType { get; set; }

        /// <summary>
        /// The filename which is saved for preview.
        /// </summary>
        public String PreviewFilename { get; set; }

        /// <summary>
        /// The EMail subject which is saved for preview.
        /// </summary>
        public String PreviewSubject { get; set; }

        public StorageManager StorageManager { get; set; }
        public ExecutionManager ExecutionManager { get; set; }
        public PDFOptions PDFOptions { get; set; }

        #endregion
        #region Constructor/Destructor

        /// <summary>
        /// Initializes a new instance of the TaskSaveEmails class.
        /// </summary>
        public TaskSaveEmails()
        {
            // These defaults are the baseline for AddValuesForCSVExport, so changing one changes
            // which settings get exported.
            FileType = FileTypes.olOriginal;
            PreviewFilename = SharedGlobalStrings.Dateiname;
            PreviewSubject = SharedGlobalStrings.Betreff;
            StorageManager = new StorageManager(StorageManager.StorageObjectType.EMail);
            ExecutionManager = new ExecutionManager();
            PDFOptions = new PDFOptions();
        }

        #endregion

        #region Methods

        #region CSV Import/Export

        /// <summary>
        /// Writes only settings that differ from a freshly constructed task, so defaults are left
        /// out. For example, FileType olPdf adds "11", while olOriginal adds nothing.
        /// Dictionary.Add throws if a key is already present.
        /// </summary>
        public void AddValuesForCSVExport(Dictionary<Classes.CSV.ColumnInfo.ProfileProperties, string> dictValues)
        {
            var defaultTask = new TaskSaveEmails();
            if (!Active.Equals(defaultTask.Active))
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.TaskSaveEmailsActive, Classes.CSV.Importer.GetBoolAsString(Active));
            if (!FileType.Equals(defaultTask.FileType))
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.TaskSaveEmailsFileType, ((int)FileType).ToString());
            if (!string.Equals(PreviewFilename, defaultTask.PreviewFilename))
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.TaskSaveEmailsPreviewFilename, PreviewFilename);
            if (!string.Equals(PreviewSubject, defaultTask.PreviewSubject))
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.TaskSaveEmailsPreviewSubject, PreviewSubject);
            // The storage, execution and PDF settings apply their own rules for which values to
            // add.
            StorageManager.AddValuesForCSVExport(dictValues, Task.Types.SaveEmail);
            ExecutionManager.AddValuesForCSVExport(dictValues, Task.Types.SaveEmail);
            PDFOptions.AddValuesForCSVExport(dictValues);
        }

        #endregion

        /// <summary>
        /// Gets a list of allowed filetypes (if Word is installed, PDF is also allowed, etc.)
        /// </summary>
        /// <returns></returns>
        private static List<FileTypes> GetAllowedFileTypes()
        {
            // Only these types are offered. olTemplate, the vCard/vCal/iCal types and the
            // encryption-retained variants are never included.
            var lst = new List<FileTypes>() { FileTypes.olTXT, FileTypes.olRTF, FileTypes.olDoc, FileTypes.olHTML, FileTypes.olMHTML, FileTypes.olMSGUnicode, FileTypes.olMSG, FileTypes.olRFC822, FileTypes.olPdf, FileTypes.olOriginal };
            Type wordInstalled = null;
            try
            {
                // Without Word's type, or on an exception, which is logged, PDF is removed from
                // the list.
                wordInstalled = typeof(Microsoft.Office.Interop.Word.Application);
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
            var pdfAvailable = wordInstalled != null;
            if (!pdfAvailable)
                lst.Remove(FileTypes.olPdf);
            return lst;
        }

        /// <summary>
        /// Evaluated once, when the type is initialized. A Word install made later is not detected
        /// while the process is running.
        /// </summary>
        public static List<FileTypes> AllowedFileTypes = GetAllowedFileTypes();

        /// <summary>
        /// Gets the file extension which belongs to the specified file type.
        /// </summary>
        /// <param name="fileType">The file type</param>
        /// <returns>The file extension which corresponds to the provided file type, or an empty string for an unknown file type.</returns>
        public static String GetFileTypeAsFileExtension(FileTypes fileType)
        {
            String result = "";
            switch (fileType)
            {
                case FileTypes.olTXT:
                    result = ".txt";
                    break;
                case FileTypes.olRTF:
                    result = ".rtf";
                    break;
                case FileTypes.olTemplate:
                    result = ".oft";
                    break;
                case FileTypes.olDoc:
                    result = ".doc";
                    break;
                case FileTypes.olHTML:
                    result = ".html";
                    break;
                case FileTypes.olOriginal:
                    result = "." + SharedGlobalStrings.Endung;
                    break;
                case FileTypes.olMSG:
                case FileTypes.olMSGUnicode:
                case FileTypes.olMSGEncryptionRetained:
                case FileTypes.olMSGUnicodeEncryptionRetained:
                    result = ".msg";
                    break;
                case FileTypes.olMHTML:
                    result = ".mht";
                    break;
                case FileTypes.olPdf:
                    result = ".pdf";
                    break;
                case FileTypes.olRFC822:
                case FileTypes.olRFC822EncryptionRetained:
                    result = ".eml";
                    break;
                default:
                    result = "";
                    break;
            }

            return result;
        }

        /// <summary>
        /// Gets the caption for the specified file type.
        /// </summary>
        /// <param name="fileType">The file type</param>
        /// <returns>The caption of the provided file type, or an empty string for an unknown file type.</returns>
        public static String GetFileTypeCaption(FileTypes fileType)
        {
            String result = "";
            switch (fileType)
            {
                case FileTypes.olTXT:
                    result = SharedGlobalStrings.DateitypNurText;
                    break;
                case FileTypes.olRTF:
                    result = SharedGlobalStrings.DateitypRichTextFormat;
                    break;
                case FileTypes.olTemplate:
                    result = SharedGlobalStrings.DateitypOutlookVorlage;
                    break;
                case FileTypes.olMSG:
                case FileTypes.olMSGEncryptionRetained:
                    result = SharedGlobalStrings.DateitypOutlookNachrichtenformat;
                    break;
                case FileTypes.olDoc:
                    result = SharedGlobalStrings.DateitypWordDokument;
                    break;
                case FileTypes.olHTML:
                    result = SharedGlobalStrings.DateitypHTML;
                    break;
                case FileTypes.olMSGUnicode:
                case FileTypes.olMSGUnicodeEncryptionRetained:
                    result = SharedGlobalStrings.DateitypOutlookNachrichtenformatUnicode;
                    break;
                case FileTypes.olMHTML:
                    result = SharedGlobalStrings.DateitypMHTDateien;
                    break;
                case FileTypes.olOriginal:
                    result = SharedGlobalStrings.DateitypOriginalFormat;
                    break;
                case FileTypes.olPdf:
                    result = SharedGlobalStrings.DateitypPDF;
                    break;
                case FileTypes.olRFC822:
                case FileTypes.olRFC822EncryptionRetained:
                    result = SharedGlobalStrings.DateitypEML;
                    break;
                default:
                    result = "";
                    break;
            }
            return result;
        }

        #endregion
    }
}
