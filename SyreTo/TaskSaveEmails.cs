/*
 * Holds the settings of one save-emails task: the chosen target file type, preview strings for the
 * dialog, and per-task storage, execution and PDF settings objects. A static list of offerable
 * file types is built once, when the class is first used, and drops PDF if Word cannot be found by
 * its COM ProgID. Two static lookups turn a file type into a file extension and a display caption,
 * and neither depends on the instance state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyreTo
{
    //Task to save Emails
    public class TaskSaveEmails : Task
    {
        #region 1. Properties for the different boxes in the dialog (and Enum)
        //Settings
        public enum FileTypes               //Enum to distinguish the different file types to all actions (file-saving
        {
            /// <summary>
            /// The numbers are written out so each member keeps its value if members are reordered
            /// or added, and a cast int maps back to the same type.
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
        }

        public FileTypes FileType { get; set; }

        /// <summary>
        /// Computed once by the static initializer, so a Word install or uninstall during the
        /// process is not seen until restart. It omits olTemplate, the three calendar and contact
        /// types, and both EncryptionRetained variants, even though the lookups below handle some
        /// of them.
        /// </summary>
        public static List<FileTypes> AllowedFileTypes = GetAllowedFileTypes();

        private static List<FileTypes> GetAllowedFileTypes()
        {
            // Fixed order of the types offered to the user; PDF is the only entry that can be
            // taken out afterwards.
            List<FileTypes> result = new List<FileTypes>() { FileTypes.olTXT, FileTypes.olRTF, FileTypes.olDoc, FileTypes.olHTML, FileTypes.olMHTML, FileTypes.olMSGUnicode, FileTypes.olMSG, FileTypes.olPdf, FileTypes.olOriginal};

            Type word = null;

            try
            {
                // GetTypeFromProgID returns null when the ProgID is not registered, so a missing
                // Word usually shows up as null rather than as an exception.
                word = Type.GetTypeFromProgID("Word.Application");               //Check if word is really installed or not
            }
            catch (Exception ex)
            {
                // An exception is logged and word stays null, so it is treated like a missing
                // install and PDF is dropped.
                ErrorLog.Instance.Add(new ErrorLogItem(ex));                        //No Word installed, saving as PDF doesn't work 
            }

            // For example, with no Word ProgID the list shrinks from nine entries to eight.
            if (word == null) result.Remove(FileTypes.olPdf);

            return result;
        }

        public string PreviewFilename { get; set; }  //String for the preview of the filename
        public string PreviewSubject { get; set; }   //String for the preview of the subject
        
        public StorageManager StorageManager { get; set; }     //Common properties from the different Tasks
        public ExecutionManager ExecutionManager { get; set; }
        public PDFOptions PDFOptions { get; set; }      //Settings for the PDF Converter
        #endregion

        #region 2. Constructors
        public TaskSaveEmails()
        {
            // The default is olOriginal, which is never removed from AllowedFileTypes, so a new
            // task always starts with an offerable type.
            FileType = FileTypes.olOriginal;
            PreviewFilename = SharedGlobalStringsV1.Dateiname;
            PreviewSubject = SharedGlobalStringsV1.Betreff;
            StorageManager = new StorageManager(SyreTo.StorageManager.StorageObjectType.EMail);
            ExecutionManager = new ExecutionManager();
            PDFOptions = new PDFOptions();
        }
        #endregion

        #region 3. Filetype methods
        public static string GetFileTypeAsFileExtension(FileTypes fileType)    //Returns the file extension for the enum
        {
            switch (fileType)
            {
                case FileTypes.olDoc:
                    return ".doc";
                case FileTypes.olHTML:
                    return ".html";
                case FileTypes.olMHTML:
                    return ".mht"; 
                // All four MSG variants share ".msg"; only GetFileTypeCaption tells ANSI and
                // Unicode apart.
                case FileTypes.olMSG:
                case FileTypes.olMSGUnicode:
                case FileTypes.olMSGEncryptionRetained:
                case FileTypes.olMSGUnicodeEncryptionRetained:
                    return ".msg";
                case FileTypes.olOriginal:
                    return "." + SharedGlobalStringsV1.Endung;
                case FileTypes.olRTF:
                    return ".rtf";
                case FileTypes.olTemplate:
                    return ".oft";
                case FileTypes.olTXT:
                    return ".txt";
                case FileTypes.olPdf:
                    return ".pdf";
                // olVCard, olVCal and olICal have no case here, so they get an empty extension.
                default:
                    return "";
            }
        }

        public static string GetFileTypeCaption(FileTypes fileType)    //Returns a caption for the enum (for the Textboxes, ListViews, Results etc.
        {
            switch (fileType)
            {
                case FileTypes.olDoc:
                    return SharedGlobalStringsV1.DateitypWordDokument;
                case FileTypes.olHTML:
                    return SharedGlobalStringsV1.DateitypHTML;
                case FileTypes.olMHTML:
                    return SharedGlobalStringsV1.DateitypMHTDateien;
                // Each EncryptionRetained variant shares the caption of its plain counterpart, so
                // captions alone cannot tell them apart.
                case FileTypes.olMSG:
                case FileTypes.olMSGEncryptionRetained:
                    return SharedGlobalStringsV1.DateitypOutlookNachrichtenformat;
                case FileTypes.olMSGUnicode:
                case FileTypes.olMSGUnicodeEncryptionRetained:
                    return SharedGlobalStringsV1.DateitypOutlookNachrichtenformatUnicode;
                case FileTypes.olOriginal:
                    return SharedGlobalStringsV1.DateitypOriginalFormat;
                case FileTypes.olRTF:
                    return SharedGlobalStringsV1.DateitypRichTextFormat;
                case FileTypes.olTemplate:
                    return SharedGlobalStringsV1.DateitypOutlookVorlage;
                case FileTypes.olTXT:
                    return SharedGlobalStringsV1.DateitypNurText;
                case FileTypes.olPdf:
                    return SharedGlobalStringsV1.DateitypPDF;
                // The same three unmapped types as in the extension lookup get an empty caption.
                default:
                    return "";
            }
        }
        #endregion
    }
}
