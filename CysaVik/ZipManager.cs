/*
 * Configures and carries out the ZIP handling of a save or print task. A caller checks an
 * attachment with GetIsValidArchive. OpenArchive copies it to a temporary file and reads it with
 * DotNetZip, GetValidEntries picks the entries, and GetDestinationPath places each one.
 * CloseArchive then releases the archive and deletes the temp file; the two private fields are the
 * state shared by these calls and are reset together. AddValuesForCSVExport writes only the
 * settings that differ from a fresh instance, under column keys chosen by the task type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CysaVik.Classes.CSV;
using Ionic.Zip;
using Microsoft.Office.Interop.Outlook;
using Redemption;

namespace CysaVik
{
    /// <summary>
    /// How a task treats ZIP attachments: whether they are unpacked (save) or printed, which
    /// entries count, and where extracted entries go. Holds at most one open archive at a time.
    /// </summary>
    public class ZipManager
    {
        public enum ZIPArchiveNames
        {
            AttachmentName,
            MailSubject
        }

        /// <summary>
        /// Set only by OpenArchive and cleared by CloseArchive; GetValidEntries treats null as no
        /// open archive and returns an empty list.
        /// </summary>
        private ZipFile _zipFile;
        /// <summary>
        /// Path of the saved copy the archive was read from; CloseArchive disposes the archive
        /// before deleting this file.
        /// </summary>
        private string _tempFileName;

        public bool UnpackZipArchives { get; set; }
        public bool PrintZipArchives { get; set; }
        /// <summary>
        /// Stored encrypted (AESEncryption); the readers decrypt it when extracting.
        /// </summary>
        public string Password { get; set; } = "";
        public string FilterForFilename { get; set; } = "";
        public string FilterForFilenameDNC { get; set; } = "";
        public bool EvaluateLeadingAndTrailingSpaces { get; set; }
        public bool StoreZipArchive { get; set; }
        public bool IncludeNameOfZIPArchive { get; set; }
        public bool ExtractFilesToSubFolder { get; set; }
        public bool ExtractFilesOnly { get; set; }
        public ZIPArchiveNames ZIPArchiveNameToUse { get; set; } = ZIPArchiveNames.AttachmentName;

        public bool GetIsValidArchive(Attachment attachment)
        {
            return GetIsValidArchive(attachment.FileName);
        }

        public bool GetIsValidArchive(RDOAttachment attachment)
        {
            return GetIsValidArchive(attachment.FileName);
        }

        private bool GetIsValidArchive(string fileName)
        {
            // With both flags off every file is rejected. Only the extension is checked, ignoring
            // case: "Report.ZIP" passes, and a null name becomes empty and fails; the content is
            // first examined in OpenArchive.
            return (UnpackZipArchives || PrintZipArchives) && (fileName ?? "").EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Saves the attachment (the Outlook one if given, else the Redemption one) to a temporary
        /// file and opens it as archive. A failure is logged and returns false.
        /// </summary>
        public bool OpenArchive(Attachment attachmentO, RDOAttachment attachmentRDO, string attachmentFileName)
        {
            // An archive left open by an earlier call is disposed and its temp file deleted first,
            // so at most one archive is held.
            CloseArchive();
            try
            {
                _tempFileName = AppData.GetTempFileName();
                if (attachmentO != null)
                    attachmentO.SaveAsFile(_tempFileName);
                else
                    attachmentRDO.SaveAsFile(_tempFileName);
                // If the saved file is not a readable ZIP, Read throws. _tempFileName is already
                // set at that point, so the CloseArchive call in the catch also deletes the temp
                // file.
                _zipFile = ZipFile.Read(_tempFileName);
                return true;
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, attachmentFileName));
                CloseArchive();
                return false;
            }
        }

        public void CloseArchive()
        {
            try
            {
                // Dispose runs before the delete because the open archive can still hold the file.
                _zipFile?.Dispose();
                if (!string.IsNullOrEmpty(_tempFileName) && File.Exists(_tempFileName))
                    File.Delete(_tempFileName);
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
            // Both fields are cleared even when disposing or deleting threw, so the next
            // OpenArchive starts from a clean state.
            _zipFile = null;
            _tempFileName = null;
        }

        /// <summary>
        /// The open archive's directories and those files whose name passes the filename filters
        /// (profile filter syntax); empty when no archive is open.
        /// </summary>
        public List<ZipEntry> GetValidEntries()
        {
            if (_zipFile == null)
                return new List<ZipEntry>();
            // Directory entries pass without filtering. Files are tested by their last path
            // segment only: "docs/a.pdf" is tested as "a.pdf".
            return _zipFile.Entries.Where(e => e.IsDirectory || GetIsValidEntryName(Path.GetFileName(e.FileName.TrimEnd('/')))).ToList();
        }

        private bool GetIsValidEntryName(string name)
        {
            return Filter.IsValidProperty(FilterForFilename ?? "", name, Filter.ComparisonOperators.Contains, EvaluateLeadingAndTrailingSpaces)
                && Filter.IsValidProperty(FilterForFilenameDNC ?? "", name, Filter.ComparisonOperators.DoesNotContain, EvaluateLeadingAndTrailingSpaces);
        }

        /// <summary>
        /// Where an entry is extracted to below folder: in a subfolder named after the archive if
        /// asked, keeping the entry's folders unless only files are extracted, and with the
        /// archive name put before the file name if asked ("archive_file.txt").
        /// </summary>
        public string GetDestinationPath(string zipArchiveName, string entryFileName, string folder)
        {
            // Both slash kinds split the name and empty segments are dropped; a name with no
            // segments leaves parts empty, and Last throws. Example: archive "arc", entry
            // "a/b/c.txt", folder "D", with every option on except ExtractFilesOnly. The file
            // becomes "arc_c.txt", the path goes to D\arc, and the folders a and b are appended,
            // giving D\arc\a\b\arc_c.txt. With ExtractFilesOnly it would be D\arc\arc_c.txt.
            var parts = entryFileName.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var fileName = parts.Last();
            if (IncludeNameOfZIPArchive)
                fileName = zipArchiveName + "_" + fileName;

            var path = folder ?? "";
            if (ExtractFilesToSubFolder)
                path = Path.Combine(path, zipArchiveName);
            if (!ExtractFilesOnly)
                parts.Take(parts.Count - 1).ToList().ForEach(p => path = Path.Combine(path, p));
            return Path.Combine(path, fileName);
        }

        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues, Task.Types taskType)
        {
            // A fresh instance supplies the defaults, so a setting is written only when it differs
            // from its initial value. For example, an empty password or filter is omitted, and so
            // is ZIPArchiveNameToUse while it is AttachmentName.
            var defaultValueObject = new ZipManager();
            // The save branch writes the unpack and extraction-layout settings. The print branch
            // writes only the print flag and the shared password and filters. Other task types add
            // nothing. Dictionary.Add throws if a key is already present.
            if (taskType == Task.Types.SaveAttachment)
            {
                if (!UnpackZipArchives.Equals(defaultValueObject.UnpackZipArchives))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPUnpackZipArchives, Importer.GetBoolAsString(UnpackZipArchives));
                if (!string.Equals(Password, defaultValueObject.Password))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPEncryptedPassword, Password);
                if (!string.Equals(FilterForFilename, defaultValueObject.FilterForFilename))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPFilterForFilename, FilterForFilename);
                if (!string.Equals(FilterForFilenameDNC, defaultValueObject.FilterForFilenameDNC))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPFilterForFilenameDNC, FilterForFilenameDNC);
                if (!EvaluateLeadingAndTrailingSpaces.Equals(defaultValueObject.EvaluateLeadingAndTrailingSpaces))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPEvaluateLeadingAndTrailingSpaces, Importer.GetBoolAsString(EvaluateLeadingAndTrailingSpaces));
                if (!StoreZipArchive.Equals(defaultValueObject.StoreZipArchive))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPStoreZipArchive, Importer.GetBoolAsString(StoreZipArchive));
                if (!IncludeNameOfZIPArchive.Equals(defaultValueObject.IncludeNameOfZIPArchive))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPIncludeNameOfZIPArchive, Importer.GetBoolAsString(IncludeNameOfZIPArchive));
                if (!ExtractFilesToSubFolder.Equals(defaultValueObject.ExtractFilesToSubFolder))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPExtractFilesToSubFolder, Importer.GetBoolAsString(ExtractFilesToSubFolder));
                if (!ExtractFilesOnly.Equals(defaultValueObject.ExtractFilesOnly))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPExtractFilesOnly, Importer.GetBoolAsString(ExtractFilesOnly));
                // The enum is exported as its number, so AttachmentName is 0 and MailSubject 1;
                // reordering the members changes the exported values.
                if (!ZIPArchiveNameToUse.Equals(defaultValueObject.ZIPArchiveNameToUse))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsZIPArchiveNameToUse, ((int)ZIPArchiveNameToUse).ToString());
            }
            else if (taskType == Task.Types.Print)
            {
                if (!PrintZipArchives.Equals(defaultValueObject.PrintZipArchives))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskPrintZIPPrintZipArchives, Importer.GetBoolAsString(PrintZipArchives));
                if (!string.Equals(Password, defaultValueObject.Password))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskPrintZIPEncryptedPassword, Password);
                if (!string.Equals(FilterForFilename, defaultValueObject.FilterForFilename))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskPrintZIPFilterForFilename, FilterForFilename);
                if (!string.Equals(FilterForFilenameDNC, defaultValueObject.FilterForFilenameDNC))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskPrintZIPFilterForFilenameDNC, FilterForFilenameDNC);
                if (!EvaluateLeadingAndTrailingSpaces.Equals(defaultValueObject.EvaluateLeadingAndTrailingSpaces))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskPrintZIPEvaluateLeadingAndTrailingSpaces, Importer.GetBoolAsString(EvaluateLeadingAndTrailingSpaces));
            }
        }
    }
}
