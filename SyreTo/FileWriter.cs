/*
 * Writes a filtered mail item, or one of its attachments, to disk for a profile task. Save checks
 * the profile filter. DoSave then builds the target path, applies the file-exists policy and calls
 * SaveFile, which retries the physical write up to 20 times and starts the configured program once
 * a file exists. Email saves go through SaveEmail, which picks a direct save, a body-format
 * conversion or a Word-based PDF export with optional embedded files; SaveEmailAsFileType and
 * ConvertAndSaveEmail write a temp file that is then moved to the target. The steps share the
 * taskData object: FullPath carries the target and can change along the way, while ProcessStatus
 * and ErrorMessage carry the outcome.
 */
using Decryption;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using static SyreTo.TaskData;

namespace SyreTo
{
    /// <summary>
    /// Class is responsible for saving the file to disk
    /// </summary>
    public class FileWriter
    {
        /// <summary>
        /// Saves the file to disk if the mail matches the profile's filter
        /// This function is the one to call from outside
        /// </summary>
        public static bool Save(Classes.TaskObjects taskObjects, IGetTaskDataFullname taskData, bool allowNullAttachment = false)
        {
            // Starts false so that a mail the filter rejects, on either the RDO or the Outlook
            // path, ends in NoMatch.
            bool match = false;
            bool isAttachmentSave = taskObjects.TaskType == Task.Types.SaveAttachment;
            // A common folder path is honoured only for attachment tasks, and it switches off the
            // attachment filter below. With it set, a mail that passes IsValidMail is enough for a
            // match.
            bool useCommonFolderPath = isAttachmentSave && !string.IsNullOrEmpty(taskObjects.CommonFolderPath);
            // The RDO objects take precedence. The Outlook EMail and Attachment are consulted only
            // when EMailRDO is null, and DoSave and SaveFile make the same choice.
            if (taskObjects.EMailRDO != null)
            {
                match = taskObjects.Profile.Filter.IsValidMail(taskObjects.EMailRDO);
                if (match)
                {
                    // The attachment is checked only after the mail passed. allowNullAttachment is
                    // handed to the filter so it can decide whether a missing attachment still
                    // counts as a match.
                    match = useCommonFolderPath || (taskObjects.Profile.Filter.IsValidAttachment(taskObjects.AttachmentRDO, allowNullAttachment));
                }
            }
            else
            {
                // Same two-stage check on the Outlook object model: the mail first, then the
                // attachment only if the mail passed.
                match = taskObjects.Profile.Filter.IsValidMail(taskObjects.EMail);
                if (match)
                {
                    match = (useCommonFolderPath || taskObjects.Profile.Filter.IsValidAttachment(taskObjects.EMail, taskObjects.Attachment, allowNullAttachment));
                }
            }
            if (match)
            {
                // DoSave reports through taskData.ProcessStatus rather than a return value, and
                // the status is read back below.
                DoSave(taskObjects, taskData);
            }
            else
            {
                // Nothing is written in this case, and Save returns false.
                taskData.ProcessStatus = TaskProcessStatus.NoMatch;
            }
            // Called on both the match and the no-match path, after the save attempt or the
            // rejection.
            OutlookHelper.Collect();
            // Only Success gives true; NoMatch, NotOverwritten, Error and any other status give
            // false.
            return taskData.ProcessStatus == TaskProcessStatus.Success;
        }

        /// <summary>
        /// Returns the filename with file extension
        /// </summary>
        private static string GetFinalFileName(Classes.TaskObjects taskObjects, string path)
        {
            // Attachment paths already end in their file name, so they are returned unchanged and
            // only email saves get an extension appended.
            if (taskObjects.TaskType != Task.Types.SaveEmail)
                return path;
            var fileType = taskObjects.Profile.TaskSaveEmails.FileType;
            // The extension comes from the profile's configured type. For olOriginal it is
            // recomputed below from the mail's actual body format.
            string extension = TaskSaveEmails.GetFileTypeAsFileExtension(fileType);
            Microsoft.Office.Interop.Outlook.OlBodyFormat BodyFormat = Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatUnspecified;
            // The body format is read from whichever object is present, with the RDO value cast to
            // the Outlook enum.
            if (taskObjects.EMailRDO != null)
            {
                BodyFormat = (Microsoft.Office.Interop.Outlook.OlBodyFormat)taskObjects.EMailRDO.BodyFormat;
            }
            else
            {
                BodyFormat = taskObjects.EMail.BodyFormat;
            }
            // This mapping must stay in step with the one in SaveEmail, or the extension would not
            // match the format actually written. For example, an HTML mail under olOriginal gets
            // the HTML extension here and is written as olHTML there.
            if (fileType == TaskSaveEmails.FileTypes.olOriginal)
            {
                switch (BodyFormat)
                {
                    case Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatPlain: fileType = TaskSaveEmails.FileTypes.olTXT; break;
                    case Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatRichText: fileType = TaskSaveEmails.FileTypes.olRTF; break;
                    case Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML: fileType = TaskSaveEmails.FileTypes.olHTML; break;
                    // A mail with no declared body format is treated like plain text, both here
                    // and in SaveEmail.
                    case Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatUnspecified: fileType = TaskSaveEmails.FileTypes.olTXT; break;
                }
                extension = TaskSaveEmails.GetFileTypeAsFileExtension(fileType);
            }
            // The extension is appended to the storage path as it stands, not substituted for an
            // existing one.
            return path + extension;
        }

        /// <summary>
        /// General function to save the files to disk
        /// </summary>
        private static void DoSave(Classes.TaskObjects taskObjects, IGetTaskDataFullname taskData)
        {
            // Error is set first. An exception, a failed SaveFile or the default branch of the
            // exists switch therefore leave Error unless a later step sets another status.
            taskData.ProcessStatus = TaskProcessStatus.Error;
            try
            {
                // Attachment tasks and email tasks have separate storage settings, which include
                // the file-exists policy used below.
                StorageManager storageManager = taskObjects.TaskType == Task.Types.SaveAttachment ?
                    taskObjects.Profile.TaskSaveAttachments.StorageManager : taskObjects.Profile.TaskSaveEmails.StorageManager;
                // Same condition that made Save skip the attachment filter. Here the common folder
                // replaces the profile's storage location.
                if (taskObjects.TaskType == Task.Types.SaveAttachment && !string.IsNullOrEmpty(taskObjects.CommonFolderPath))
                {
                    // An entry taken from inside a zip archive is placed by the zip manager, from
                    // the archive name and the entry's own file name.
                    if (taskObjects.ZipEntry != null)
                    {
                        taskData.FullPath = taskObjects.Profile.TaskSaveAttachments.ZipManager
                            .GetDestinationPath(taskObjects.ZipArchiveName, taskObjects.ZipEntry.FileName, taskObjects.CommonFolderPath);
                    }
                    else if (taskObjects.EMailRDO != null)
                    {
                        // Without a zip entry, the storage manager builds the name from the mail
                        // and attachment but roots it in the common folder.
                        taskData.FullPath = storageManager.GetStoragePathCombined(taskObjects.EMailRDO, taskObjects.AttachmentRDO, taskObjects.CommonFolderPath);
                    }
                    else
                    {
                        taskData.FullPath = storageManager.GetStoragePathCombined(taskObjects.EMail, taskObjects.Attachment, taskObjects.CommonFolderPath);
                    }
                }
                else
                {
                    if (taskObjects.EMailRDO != null)
                    {
                        // Without a common folder, the storage manager builds the full path from
                        // the mail and attachment alone.
                        taskData.FullPath = storageManager.GetStoragePathCombined(taskObjects.EMailRDO, taskObjects.AttachmentRDO);
                    }
                    else
                    {
                        taskData.FullPath = storageManager.GetStoragePathCombined(taskObjects.EMail, taskObjects.Attachment);
                    }
                    
                    // For a zip entry the storage path supplies only the directory. The file name
                    // is then rebuilt by the zip manager inside that directory.
                    if (taskObjects.ZipEntry != null)
                    {
                        taskData.FullPath = taskObjects.Profile.TaskSaveAttachments.ZipManager
                            .GetDestinationPath(taskObjects.ZipArchiveName, taskObjects.ZipEntry.FileName, Path.GetDirectoryName(taskData.FullPath));
                    }
                }
                // Email tasks get their extension here, before the exists check, so that the check
                // sees the real target name.
                taskData.FullPath = GetFinalFileName(taskObjects, taskData.FullPath);
                if (File.Exists(taskData.FullPath))
                {
                    // The policy of the storage settings chosen above decides what happens when
                    // the target is already on disk.
                    switch (storageManager.ExistsOption)
                    {
                        case StorageManager.FileExistsOption.Overwrite:
                            {
                                try
                                {
                                    // Deleting first clears the way for the write. A file that
                                    // vanished in the meantime raises FileNotFoundException, which
                                    // is ignored.
                                    File.Delete(taskData.FullPath);
                                }
                                catch (FileNotFoundException) { }
                                catch (Exception e)
                                {
                                    // A failed delete is logged and shown if messages are enabled,
                                    // but the save below is still attempted.
                                    taskData.ErrorMessage = e.Message;
                                    ErrorLog.Instance.Add(new ErrorLogItem(e));
                                    if (Options.Instance.Processing.ShowMessages)
                                    {
                                        MessageBox.Show((string.Format(SharedGlobalStringsV1.FehlerBeimLöschenDerZuÜberschreibendenDatei + ": \"{0}\" - ", taskData.FullPath))
                                            + e.Message);
                                    }
                                }
                                // If SaveFile reports failure the method returns here, so this
                                // branch does not set Success.
                                if (!SaveFile(taskObjects, taskData)) return;
                                taskData.ProcessStatus = TaskProcessStatus.Success;
                                break;
                            }
                        case StorageManager.FileExistsOption.AddNumbering:
                            {
                                // The numbering helper returns a new path. SaveFile writes to it
                                // without checking again whether that path exists.
                                taskData.FullPath = StorageManager.GetFilenameWithNumber(taskData.FullPath);
                                if (!SaveFile(taskObjects, taskData)) return;
                                taskData.ProcessStatus = TaskProcessStatus.Success;
                                break;
                            }
                        case StorageManager.FileExistsOption.AddDateProcessed:
                            {
                                // The date and time variants share one helper. The option value
                                // passed in tells it which stamp to add.
                                taskData.FullPath = StorageManager.GetFilenameWithDateProcessed(taskData.FullPath, storageManager.ExistsOption);                               
                                if (!SaveFile(taskObjects, taskData)) return;
                                taskData.ProcessStatus = TaskProcessStatus.Success;
                                break;
                            }
                        case StorageManager.FileExistsOption.AddTimeProcessed:
                            {
                                taskData.FullPath = StorageManager.GetFilenameWithDateProcessed(taskData.FullPath, storageManager.ExistsOption);
                                if (!SaveFile(taskObjects, taskData)) return;
                                taskData.ProcessStatus = TaskProcessStatus.Success;
                                break;
                            }
                        case StorageManager.FileExistsOption.Cancel:
                            {
                                // The existing file is kept and nothing is written. Save reports
                                // NotOverwritten as false.
                                taskData.ProcessStatus = TaskProcessStatus.NotOverwritten;
                                break;
                            }
                        // An option not listed above writes nothing and leaves the Error status
                        // set at the start.
                        default:
                            break;
                    }
                }
                else
                {
                    // The usual case: nothing exists at the target yet, so it is written directly.
                    if (SaveFile(taskObjects, taskData))
                    {
                        taskData.ProcessStatus = TaskProcessStatus.Success;
                    }
                }
            }
            catch (Exception e)
            {
                // Covers path building and the policy handling. The status stays Error and the
                // message is kept in taskData for the caller.
                taskData.ErrorMessage = e.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(e));
            }
        }

        /// <summary>
        /// Internal function for physically saving file to disk
        /// </summary>
        private static bool SaveFile(Classes.TaskObjects taskObjects, IGetTaskDataFullname taskData)
        {
            // Success is decided by whether a file exists at FullPath after an attempt, not by
            // whether an exception occurred.
            bool success = false;
            // Built once for attachments. Each failed attempt appends its exception text, so after
            // several failures the message holds several texts in a row.
            string commonErrMessage = (string.Format(SharedGlobalStringsV1.FehlerBeimSpeichernDesAnhangs + ": \"{0}\" - ", taskData.FullPath));
            try
            {
                // A failure to create the directory is logged but does not stop the method; the
                // write attempts below still run.
                Directory.CreateDirectory(Path.GetDirectoryName(taskData.FullPath));
            }
            catch (Exception e)
            {
                taskData.ErrorMessage = e.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(e));
            }
            // The target is remembered because SaveEmail's PDF branch changes FullPath during an
            // attempt and can leave it empty after an error.
            string fullPath = taskData.FullPath;
            // Up to 20 attempts. The loop leaves early only through the break that follows a
            // successful existence check.
            for (int i = 1; i <= 20; i++)
            {
                // Restores the target before every attempt, undoing whatever the previous attempt
                // did to FullPath.
                taskData.FullPath = fullPath;
                try
                {
                    if (taskObjects.TaskType == Task.Types.SaveEmail)
                    {
                        // For emails the message is rebuilt on each attempt, so only text appended
                        // after the latest rebuild survives.
                        commonErrMessage = (string.Format(SharedGlobalStringsV1.FehlerBeimSpeichernDerEmail + ": \"{0}\"", taskData.FullPath));
                        // SaveEmail catches its own exceptions, so a failed email save usually
                        // shows up here only as a missing file.
                        SaveEmail(taskObjects, taskData);
                    }
                    else if (taskObjects.TaskType == Task.Types.SaveAttachment)
                    {
                        if (taskObjects.ZipEntry != null)
                        {
                            // The entry is extracted fully into memory before the target file is
                            // opened, so the target is created only after extraction finished.
                            using (var stream = new MemoryStream())
                            {
                                if (taskObjects.ZipEntry.UsesEncryption)
                                {
                                    // Encrypted entries use the profile's stored zip password,
                                    // decrypted with EncryptionHelper on each extraction.
                                    taskObjects.ZipEntry.ExtractWithPassword(stream,
                                        EncryptionHelper.Decrypt(taskObjects.Profile.TaskSaveAttachments.ZipManager.Password, "ZIP_PASSWORD_KEY_PLACEHOLDER"));
                                }
                                else
                                {
                                    taskObjects.ZipEntry.Extract(stream);
                                }
                                // FileMode.Create truncates an existing file at the target, for
                                // example one left behind by an earlier failed attempt.
                                using (var fs = new FileStream(taskData.FullPath, FileMode.Create, FileAccess.Write))
                                {
                                    stream.WriteTo(fs);
                                    // Flush(true) pushes the data through to disk before the
                                    // existence check below.
                                    fs.Flush(true);
                                    fs.Close();
                                }
                                stream.Close();
                            }
                        }
                        else
                        {
                            // The attachment is first saved by Outlook or RDO to a temp file, and
                            // its bytes are then copied to the target. The target is therefore
                            // created only once the whole content has been read.
                            string tempPath = Path.GetTempFileName();
                            try
                            {
                                if (taskObjects.EMailRDO != null)
                                {
                                    // The RDO attachment is used whenever an RDO mail is present,
                                    // matching the choice made in Save and DoSave.
                                    taskObjects.AttachmentRDO.SaveAsFile(tempPath);
                                }
                                else
                                {
                                    taskObjects.Attachment.SaveAsFile(tempPath);
                                }
                                // The whole attachment is held in one byte array before it is
                                // written.
                                var data = File.ReadAllBytes(tempPath);
                                using (var fs = new FileStream(taskData.FullPath, FileMode.Create))
                                {
                                    fs.Write(data, 0, data.Length);
                                    fs.Flush(true);
                                }
                            }
                            finally
                            {
                                try
                                {
                                    // The temp copy is removed whether or not the copy succeeded;
                                    // a failed delete is ignored.
                                    File.Delete(tempPath);
                                }
                                catch { }
                            }
                        }
                    }
                    // After a failed PDF build FullPath is empty, so this is false and the loop
                    // tries again. A task type other than the two handled above writes nothing and
                    // depends only on what already sits at the path.
                    success = File.Exists(taskData.FullPath);
                    if (success)
                    {
                        // The program to run after saving comes from the same task settings as the
                        // storage path.
                        ExecutionManager executionManager = taskObjects.TaskType == Task.Types.SaveAttachment ?
                            taskObjects.Profile.TaskSaveAttachments.ExecutionManager :
                            taskObjects.Profile.TaskSaveEmails.ExecutionManager;
                        if (executionManager.RunProgram)
                        {
                            // Runs with the saved file's path. Its result goes to ExecutionStatus,
                            // kept apart from ProcessStatus, so a failing program does not turn
                            // the save into an error.
                            taskData.ExecutionStatus = executionManager.ExecuteRunProgram(taskData.FullPath);
                        }
                        break;
                    }
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    // COM errors are logged and followed by a two-second pause before the next
                    // attempt.
                    ErrorLog.Instance.Add(new ErrorLogItem(e));
                    commonErrMessage += e.Message;
                    System.Threading.Thread.Sleep(2000);
                }
                catch (Exception e)
                {
                    // Other errors are logged and retried at once, without a pause.
                    ErrorLog.Instance.Add(new ErrorLogItem(e));
                    commonErrMessage += e.Message;
                }
            }

            // When the attempts ran out without a file, the collected text becomes the error
            // message and is shown if messages are enabled.
            if (!success)
            {
                taskData.ErrorMessage = commonErrMessage;
                if (Options.Instance.Processing.ShowMessages)
                {
                    MessageBox.Show(commonErrMessage);
                }
            }
            return success;
        }

        /// <summary>
        /// Files to be embedded in a PDF are staged in this folder, except attachments on the
        /// Outlook path, which go to the system temp folder.
        /// </summary>
        internal static string GetTempPath()
        {
            // Return a folder within the default user temp folder, using a hard-coded name.
            return Path.Combine(Path.GetTempPath(), "-IXDEVO-");
        }

        /// <summary>
        /// Gives repeated file names a counter so that files staged and embedded together do not
        /// collide. For example, 'Report.pdf' and then 'REPORT.pdf' return 'Report.pdf' and then
        /// 'REPORT (1).pdf'. The counts live in the CallContext passed by reference, so names are
        /// unique only within one context.
        /// </summary>
        private static string GetUniqueName(string fileName, ref CallContext cc)
        {
            // The key is uppercased and has invalid characters replaced, so names that differ only
            // in case or in such characters share one counter.
            string nameKey = fileName.ToUpper();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                nameKey = nameKey.Replace(c, '-');
            }
            if (!cc.names.ContainsKey(nameKey))
            {
                cc.names.Add(nameKey, new List<int>());
            }
            // Each call adds one entry, so the list's Count is how often this name has been seen,
            // the current call included.
            cc.names[nameKey].Add(1);
            // The first use keeps the name. The n-th later use inserts ' (n)' before the
            // extension; for example, a third 'a.txt' becomes 'a (2).txt'.
            var uniqueName = cc.names[nameKey].Count == 1 ?
                fileName :
                string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(fileName), cc.names[nameKey].Count - 1, Path.GetExtension(fileName));
            // The returned name is cleaned as well, because fileName itself may still contain
            // invalid characters.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                uniqueName = uniqueName.Replace(c, '-');
            }
            return uniqueName;
        }

        /// <summary>
        /// Holds the name counts for one PDF build. A new dictionary per build restarts the
        /// numbering.
        /// </summary>
        private struct CallContext
        {
            /// <summary>
            /// Maps each cleaned, uppercased name to one list entry per use; only the list's Count
            /// is read.
            /// </summary>
            public Dictionary<string, List<int>> names;
        }

        /// <summary>
        /// Turns a subject into a .msg file name. Long subjects are cut, invalid file name
        /// characters become '-', trailing characters that are not letters or digits are dropped,
        /// and a marker shows where a cut was made.
        /// </summary>
        internal static string GetEmailFileName(string subject)
        {
            string appendix = "";
            // Trimming first keeps leading and trailing whitespace out of both the length check
            // and the name.
            subject = subject.Trim();
            // Subjects longer than 125 characters are cut to 121, and one of exactly 125 stays
            // whole. For example, a 200-character subject keeps its first 121 characters and gets
            // an ellipsis marker.
            if (subject.Length > 121 + "... ".Length)
            {
                subject = subject.Substring(0, 121);
                // The marker depends on the character at the cut, checked before trimming. A cut
                // on a space yields 'word ... .msg', while a cut inside a word yields 'wor...
                // .msg'.
                appendix = char.IsWhiteSpace(subject.Last()) ? " ... " : "... ";
                subject = subject.Trim();
            }
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                subject = subject.Replace(c, '-');
            }
            // Strips trailing punctuation, spaces and replaced characters. For example, 'Re:
            // Invoice?' becomes 'Re- Invoice-' and then 'Re- Invoice'. A subject made only of such
            // characters ends up empty, leaving just the marker, if any, and '.msg'.
            while (subject.Length > 0 && !char.IsLetterOrDigit(subject.Last()))
            {
                subject = subject.Substring(0, subject.Length - 1);
            }
            return subject + appendix + ".msg";
        }

        /// <summary>
        /// Saves the email to certain file type
        /// </summary>
        private static void SaveEmail(Classes.TaskObjects taskObjects, IGetTaskDataFullname taskData)
        {
            // Everything this method calls is caught here or lower, so errors reach SaveFile only
            // as a logged message and a missing target file.
            try
            {
                var bodyFormat = Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatUnspecified;
                // The configured type decides the route, and the body format decides whether the
                // mail must be converted before saving.
                TaskSaveEmails.FileTypes fileType = taskObjects.Profile.TaskSaveEmails.FileType;
                if (taskObjects.EMailRDO != null)
                {
                    bodyFormat = (Microsoft.Office.Interop.Outlook.OlBodyFormat)taskObjects.EMailRDO.BodyFormat;
                }
                else
                {
                    bodyFormat = taskObjects.EMail.BodyFormat;
                }
                // olOriginal picks the text type that matches the body format, so no conversion is
                // needed. This is the same choice GetFinalFileName made for the extension.
                if (fileType == TaskSaveEmails.FileTypes.olOriginal)
                {
                    switch (bodyFormat)
                    {
                        case Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatPlain: fileType = TaskSaveEmails.FileTypes.olTXT; break;
                        case Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatRichText: fileType = TaskSaveEmails.FileTypes.olRTF; break;
                        case Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML: fileType = TaskSaveEmails.FileTypes.olHTML; break;
                        case Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatUnspecified: fileType = TaskSaveEmails.FileTypes.olTXT; break;
                    }
                    SaveEmailAsFileType(taskObjects, taskData, fileType);
                }
                else if (new List<TaskSaveEmails.FileTypes> {
                    TaskSaveEmails.FileTypes.olMSG,
                    TaskSaveEmails.FileTypes.olMSGEncryptionRetained,
                    TaskSaveEmails.FileTypes.olMSGUnicode,
                    TaskSaveEmails.FileTypes.olMSGUnicodeEncryptionRetained,
                    TaskSaveEmails.FileTypes.olTemplate
                }.Contains(fileType))
                {
                    // MSG variants and templates are written straight from the stored message,
                    // whatever its body format.
                    SaveEmailAsFileType(taskObjects, taskData, fileType);
                }
                else if (new List<TaskSaveEmails.FileTypes> { TaskSaveEmails.FileTypes.olTXT }.Contains(fileType))
                {
                    // Plain text is written directly only when the body already is plain;
                    // otherwise a copy is converted to plain text first. The rich text branch
                    // (RTF, Doc) and the HTML branch (HTML, MHTML) below follow the same pattern.
                    // A type in none of these lists writes nothing.
                    if (bodyFormat != Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatPlain)
                    {
                        ConvertAndSaveEmail(taskObjects, taskData, Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatPlain);
                    }
                    else
                    {
                        SaveEmailAsFileType(taskObjects, taskData, fileType);
                    }
                }
                else if (new List<TaskSaveEmails.FileTypes> { TaskSaveEmails.FileTypes.olRTF, TaskSaveEmails.FileTypes.olDoc }.Contains(fileType))
                {
                    // RTF and Doc both need a rich text body, so other formats are converted
                    // first.
                    if (bodyFormat != Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatRichText)
                    {
                        ConvertAndSaveEmail(taskObjects, taskData, Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatRichText);
                    }
                    else
                    {
                        SaveEmailAsFileType(taskObjects, taskData, fileType);
                    }
                }
                else if (new List<TaskSaveEmails.FileTypes> { TaskSaveEmails.FileTypes.olHTML, TaskSaveEmails.FileTypes.olMHTML }.Contains(fileType))
                {
                    // HTML and MHTML both need an HTML body, so other formats are converted first.
                    if (bodyFormat != Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML)
                    {
                        ConvertAndSaveEmail(taskObjects, taskData, Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML);
                    }
                    else
                    {
                        SaveEmailAsFileType(taskObjects, taskData, fileType);
                    }
                }
                else if (fileType == TaskSaveEmails.FileTypes.olPdf)
                {
                    // The target PDF path is set aside because FullPath points at a temp HTML file
                    // while the helpers write it.
                    string finalFilePath = taskData.FullPath;
                    try
                    {
                        // Save as a HTML file because EMails whose body data is in
                        // HTML format have much higher quality outputs when being
                        // converted to PDF format via MS Word
                        var tempHTMLFilePath = Path.Combine(Path.GetTempPath(), $"IXDEVOFileWriter_{System.Diagnostics.Stopwatch.GetTimestamp()}_Temp.htm");
                        // The helpers write to FullPath, so pointing it at the temp name makes
                        // them produce the HTML there. The timestamp in that name keeps separate
                        // builds from sharing one file.
                        taskData.FullPath = tempHTMLFilePath;
                        if (bodyFormat != Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML)
                        {
                            // ConvertAndSaveEmail itself turns the configured olPdf into olHTML,
                            // so this conversion writes HTML.
                            ConvertAndSaveEmail(taskObjects, taskData, Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML);
                        }
                        else
                        {
                            SaveEmailAsFileType(taskObjects, taskData, TaskSaveEmails.FileTypes.olHTML);
                        }
                        // SaveEmailAsFileType may have set Success for the HTML step. It is reset
                        // because no PDF exists yet; DoSave sets Success only after SaveFile finds
                        // the PDF.
                        taskData.ProcessStatus = TaskProcessStatus.Error;
                        // If no HTML file appeared, Word is skipped, and the missing PDF makes
                        // SaveFile try again.
                        if (System.IO.File.Exists(taskData.FullPath))
                        {
                            try
                            {
                                // Word comes from the task objects. The AppData pause is applied
                                // before opening, before exporting and after exporting.
                                var wordApp = taskObjects.WordApplication;
                                System.Threading.Thread.Sleep(AppData.GetWordPause());
                                var doc = wordApp.Documents;
                                // The paper size is applied only when the setting is not
                                // IgnoreProfile; with it the document keeps the page size Word
                                // gives it on open. Orientation is always applied.
                                var wdDoc = doc.Open(taskData.FullPath, Visible: false);
                                if (taskObjects.Profile.TaskSaveEmails.PDFOptions.PaperSize != PDFOptions.PaperSizes.IgnoreProfile)
                                {
                                    wdDoc.PageSetup.PaperSize = (Microsoft.Office.Interop.Word.WdPaperSize)taskObjects.Profile
                                        .TaskSaveEmails.PDFOptions.PaperSize;
                                }
                                wdDoc.PageSetup.Orientation = (Microsoft.Office.Interop.Word.WdOrientation)taskObjects.Profile
                                    .TaskSaveEmails.PDFOptions.Orientation;
                                System.Threading.Thread.Sleep(AppData.GetWordPause());
                                // Exports the whole document to the final path as a PDF optimised
                                // for print, without opening it afterwards and without bookmarks.
                                wdDoc.ExportAsFixedFormat(finalFilePath, Microsoft.Office.Interop.Word.WdExportFormat.wdExportFormatPDF,
                                    false, Microsoft.Office.Interop.Word.WdExportOptimizeFor.wdExportOptimizeForPrint, Microsoft.Office
                                    .Interop.Word.WdExportRange.wdExportAllDocument, 1, 1, Microsoft.Office.Interop.Word.WdExportItem
                                    .wdExportDocumentContent, false, true, Microsoft.Office.Interop.Word.WdExportCreateBookmarks
                                    .wdExportCreateNoBookmarks, true, true, false);
                                System.Threading.Thread.Sleep(AppData.GetWordPause());
                                // The HTML document is closed without saving, leaving the temp
                                // file as written for the deletion below.
                                wdDoc.Close(Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges);

                                var pdfOptions = taskObjects.Profile.TaskSaveEmails.PDFOptions;
                                // Embedding starts only when at least one of the three options is
                                // set; otherwise the exported PDF is the finished result.
                                if (pdfOptions.EmbedEmail || pdfOptions.EmbedEmbeddedEmails || pdfOptions.EmbedAttachments)
                                {
                                    bool foundError = false;
                                    try
                                    {
                                        DebenuPDFLibraryDLL1212.PDFLibrary pdfLibrary = null;
                                        // The library file must match the process bitness, so the
                                        // 64-bit or the 32-bit file is loaded.
                                        if (Environment.Is64BitProcess)
                                        {
                                            pdfLibrary = new DebenuPDFLibraryDLL1212.PDFLibrary("DebenuPDFLibrary64DLL1212.dll");
                                        }
                                        else // 32-bit processes
                                        {
                                            pdfLibrary = new DebenuPDFLibraryDLL1212.PDFLibrary("DebenuPDFLibraryDLL1212.dll");
                                        }

                                        // The library is used only when UnlockKey returns 1. Any
                                        // other result shows a message and sets the error flag,
                                        // which removes the exported PDF.
                                        if (pdfLibrary.UnlockKey((Cryptography.DecryptFromByteArray(Cryptography
                                                .GetBytesFromHexString("ENCRYPTED_LICENSE_KEY_HEX_PLACEHOLDER"), "DebenuPDFLibraryDLL1212.dll"))) == 1)
                                        {
                                            /* Create the temp folder within the default windows 'Temp' directory. */
                                            var directory = GetTempPath();
                                            Directory.CreateDirectory(directory);
                                            // The exported PDF is loaded once. After each embedded
                                            // file, the PDF is saved back to the same path
                                            // straight away.
                                            pdfLibrary.LoadFromFile(finalFilePath, "");
                                            // A fresh context per PDF restarts the name counters,
                                            // so duplicate names are numbered only within this
                                            // PDF.
                                            var callContext = new CallContext();
                                            callContext.names = new Dictionary<string, List<int>>();
                                            // Same rules as the static GetUniqueName, but it
                                            // captures this build's callContext instead of taking
                                            // it by reference.
                                            string GetUniqueName(string fileName)
                                            {
                                                string nameKey = fileName.ToUpper();
                                                foreach (char c in Path.GetInvalidFileNameChars())
                                                {
                                                    nameKey = nameKey.Replace(c, '-');
                                                }
                                                if (!callContext.names.ContainsKey(nameKey))
                                                {
                                                    callContext.names.Add(nameKey, new List<int>());
                                                }
                                                callContext.names[nameKey].Add(1);
                                                var uniqueName = callContext.names[nameKey].Count == 1 ?
                                                    fileName :
                                                    string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(fileName), callContext.names[nameKey].Count - 1, Path.GetExtension(fileName));
                                                foreach (char c in Path.GetInvalidFileNameChars())
                                                {
                                                    uniqueName = uniqueName.Replace(c, '-');
                                                }
                                                return uniqueName;
                                            }

                                            try
                                            {
                                                // Add embedded email, embedded email's attachments and attachments
                                                if (taskObjects.EMailRDO != null)
                                                {
                                                    Redemption.RDOAttachments RDOEMAttachments;

                                                    // EmbedEmail adds the mail itself, named from its
                                                    // subject, before any of its attachments.
                                                    if (pdfOptions.EmbedEmail)
                                                    {
                                                        // Add the email file
                                                        string fileName = GetUniqueName(GetEmailFileName(taskObjects.EMailRDO.Subject));
                                                        string emailFilePath = Path.Combine(directory, fileName);
                                                        // The original message is saved as it is unless it
                                                        // is encrypted and the option asks for embedding
                                                        // without encryption.
                                                        if (!(taskObjects.OriginalEMailRDO is Redemption.RDOEncryptedMessage) ||
                                                            pdfOptions.EmailEncryption == PDFOptions.Encryptions.WithEncryption)
                                                        {
                                                            taskObjects.OriginalEMailRDO.SaveAs(emailFilePath, Type.Missing);
                                                        }
                                                        else
                                                        {
                                                            // Decryption goes through a file: a Unicode MSG copy
                                                            // is reopened from the session as an encrypted
                                                            // message and its decrypted copy is taken. The
                                                            // encrypted item and the file are removed before the
                                                            // decrypted copy is saved to the same path.
                                                            taskObjects.OriginalEMailRDO.SaveAs(emailFilePath, Redemption.rdoSaveAsType.olMSGUnicode);
                                                            var sourceEMessage = taskObjects.Session.GetMessageFromMsgFile(emailFilePath, false)
                                                                as Redemption.RDOEncryptedMessage;
                                                            var originalMessageWithoutEncryption = sourceEMessage.GetDecryptedMessage();
                                                            sourceEMessage.Delete();
                                                            try { File.Delete(emailFilePath); } catch { }
                                                            originalMessageWithoutEncryption.SaveAs(emailFilePath, Redemption.rdoSaveAsType.olMSGUnicode);
                                                            originalMessageWithoutEncryption.Delete();
                                                        }
                                                        // The MIME type is looked up from a dummy '.msg'
                                                        // name, so mail files are embedded with the MSG type
                                                        // whatever their own name.
                                                        pdfLibrary.EmbedFile(fileName, emailFilePath, System.Web.MimeMapping.GetMimeMapping("x.msg"));
                                                        pdfLibrary.SaveToFile(finalFilePath);
                                                        try
                                                        {
                                                            if (File.Exists(emailFilePath))
                                                            {
                                                                // The staged file is removed right after being added
                                                                // and saved into the PDF; a failed delete is
                                                                // ignored.
                                                                File.Delete(emailFilePath);
                                                            }
                                                        }
                                                        catch { }
                                                    }
                                                    if (pdfOptions.EmbedEmbeddedEmails || pdfOptions.EmbedAttachments)
                                                    {
                                                        // Go through all embedded EE's
                                                        RDOEMAttachments = taskObjects.EMailRDO.Attachments;
                                                        if (RDOEMAttachments != null)
                                                        {
                                                            // For an encrypted original, attachments come from
                                                            // its decrypted copy instead. If decryption returns
                                                            // null, the ?. gives null and nothing is embedded
                                                            // from this mail.
                                                            if (taskObjects.OriginalEMailRDO is Redemption.RDOEncryptedMessage)
                                                            {
                                                                RDOEMAttachments = (taskObjects.OriginalEMailRDO as Redemption.RDOEncryptedMessage)
                                                                    .GetDecryptedMessage()?.Attachments;
                                                            }
                                                            if (RDOEMAttachments != null)
                                                            {
                                                                // COM attachment collections are 1-based, so the
                                                                // index runs from 1 to Count.
                                                                for (int i = 1; i <= RDOEMAttachments.Count; i++)
                                                                {
                                                                    Redemption.RDOAttachment RDOEMAtt = RDOEMAttachments[i];
                                                                    if (RDOEMAtt != null)
                                                                    {
                                                                        // With EmbedEmbeddedEmails off, an embedded mail
                                                                        // falls through to the attachment branch below. With
                                                                        // EmbedAttachments on, it is then embedded through
                                                                        // SaveAsFile like any other attachment.
                                                                        if (pdfOptions.EmbedEmbeddedEmails && RDOEMAtt.Type == Redemption.rdoAttachmentType.olEmbeddedItem)
                                                                        {
                                                                            Redemption.RDOMail RDOEEMailItem = RDOEMAtt.EmbeddedMsg;
                                                                            // An encrypted embedded mail is decrypted only when
                                                                            // the option asks for it. A null result skips the
                                                                            // item and sets the error flag.
                                                                            if (RDOEEMailItem is Redemption.RDOEncryptedMessage &&
                                                                                pdfOptions.EmbeddedEmailEncryption == PDFOptions.Encryptions.WithoutEncryption)
                                                                            {
                                                                                RDOEEMailItem = (RDOEEMailItem as Redemption.RDOEncryptedMessage).GetDecryptedMessage();
                                                                                foundError |= RDOEEMailItem == null;
                                                                            }
                                                                            if (RDOEEMailItem != null)
                                                                            {
                                                                                // The attachment's own file name, made unique, names
                                                                                // both the staged file and the entry inside the PDF.
                                                                                string fileName = GetUniqueName(RDOEMAtt.FileName);
                                                                                string embeddedFilePath = Path.Combine(directory, fileName);
                                                                                RDOEEMailItem.SaveAs(embeddedFilePath, Type.Missing);
                                                                                pdfLibrary.EmbedFile(fileName, embeddedFilePath, System.Web.MimeMapping.GetMimeMapping("x.msg"));
                                                                                pdfLibrary.SaveToFile(finalFilePath);
                                                                                try
                                                                                {
                                                                                    if (File.Exists(embeddedFilePath))
                                                                                    {
                                                                                        File.Delete(embeddedFilePath);
                                                                                    }
                                                                                }
                                                                                catch { }
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // Hidden attachments are left out.
                                                                            if (pdfOptions.EmbedAttachments && !RDOEMAtt.Hidden)
                                                                            {
                                                                                string fileName = GetUniqueName(RDOEMAtt.FileName);
                                                                                string tempFile = Path.Combine(directory, fileName);
                                                                                RDOEMAtt.SaveAsFile(tempFile);
                                                                                pdfLibrary.EmbedFile(fileName, tempFile, System.Web.MimeMapping.GetMimeMapping(fileName));
                                                                                pdfLibrary.SaveToFile(finalFilePath);
                                                                                try
                                                                                {
                                                                                    if (File.Exists(tempFile))
                                                                                    {
                                                                                        File.Delete(tempFile);
                                                                                    }
                                                                                }
                                                                                catch { }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else if (taskObjects.EMail != null)
                                                {
                                                    Microsoft.Office.Interop.Outlook.Attachments OutlookEMAttachments;

                                                    // On the Outlook path the mail is saved in its
                                                    // default format, with no encryption handling.
                                                    if (pdfOptions.EmbedEmail)
                                                    {
                                                        // Add the email file
                                                        string fileName = GetUniqueName(GetEmailFileName(taskObjects.EMail.Subject));
                                                        string emailFilePath = Path.Combine(directory, fileName);
                                                        taskObjects.EMail.SaveAs(emailFilePath, Type.Missing);
                                                        pdfLibrary.EmbedFile(fileName, emailFilePath, System.Web.MimeMapping.GetMimeMapping("x.msg"));
                                                        pdfLibrary.SaveToFile(finalFilePath);
                                                        try
                                                        {
                                                            if (File.Exists(emailFilePath))
                                                            {
                                                                File.Delete(emailFilePath);
                                                            }
                                                        }
                                                        catch { }
                                                    }
                                                    if (pdfOptions.EmbedEmbeddedEmails || pdfOptions.EmbedAttachments)
                                                    {
                                                        // Go through all embedded EE's
                                                        OutlookEMAttachments = taskObjects.EMail.Attachments;
                                                        if (OutlookEMAttachments != null)
                                                        {
                                                            for (int i = 1; i <= OutlookEMAttachments.Count; i++)
                                                            {
                                                                Microsoft.Office.Interop.Outlook.Attachment OutlookEMAtt = OutlookEMAttachments[i];
                                                                if (OutlookEMAtt != null)
                                                                {


                                                                    // The embedded mail is staged under one fixed name
                                                                    // and reopened as an item from that file. A result
                                                                    // that is not a MailItem sets the error flag.
                                                                    if (pdfOptions.EmbedEmbeddedEmails && OutlookEMAtt.Type == Microsoft.Office.Interop.Outlook.OlAttachmentType.olEmbeddeditem)
                                                                    {
                                                                        string tempMsgPath = Path.Combine(directory, "IXDEVOProcessor_Temp.msg");
                                                                        OutlookEMAtt.SaveAsFile(tempMsgPath);
                                                                        var mailItem = taskObjects.OutlookApplication.CreateItemFromTemplate(tempMsgPath) as Microsoft.Office.Interop.Outlook.MailItem;
                                                                        if (mailItem != null)
                                                                        {
                                                                            string fileName = GetUniqueName(OutlookEMAtt.FileName);
                                                                            string embeddedFilePath = Path.Combine(directory, fileName);
                                                                            mailItem.SaveAs(embeddedFilePath, Type.Missing);
                                                                            pdfLibrary.EmbedFile(fileName, embeddedFilePath, System.Web.MimeMapping.GetMimeMapping("x.msg"));
                                                                            pdfLibrary.SaveToFile(finalFilePath);
                                                                            try
                                                                            {
                                                                                if (File.Exists(embeddedFilePath))
                                                                                {
                                                                                    File.Delete(embeddedFilePath);
                                                                                }
                                                                            }
                                                                            catch { }
                                                                        }
                                                                        else
                                                                        {
                                                                            foundError = true;
                                                                        }
                                                                    }
                                                                    else if (pdfOptions.EmbedAttachments && OutlookEMAtt.Size > 0 && OutlookEMAtt.Type == Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue)
                                                                    {
                                                                        // Only by-value attachments with content reach this
                                                                        // branch, so on this path embedded mails are not
                                                                        // added as attachments. The property read here is
                                                                        // looked for as a 'cid:' reference in the HTML body,
                                                                        // and an attachment referenced that way is skipped.
                                                                        object value = OutlookEMAtt.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001E");
                                                                        if (!string.IsNullOrWhiteSpace(value.ToString()) &&
                                                                        taskObjects.EMail.HTMLBody.Contains("cid:" + value)) { continue; }
                                                                        string fileName = GetUniqueName(OutlookEMAtt.FileName);
                                                                        // Unlike the other staged files, this one goes to
                                                                        // the system temp folder rather than the folder from
                                                                        // GetTempPath.
                                                                        string tempFile = Path.Combine(Path.GetTempPath(), fileName);
                                                                        OutlookEMAtt.SaveAsFile(tempFile);
                                                                        pdfLibrary.EmbedFile(fileName, tempFile, System.Web.MimeMapping.GetMimeMapping(fileName));
                                                                        pdfLibrary.SaveToFile(finalFilePath);
                                                                        try
                                                                        {
                                                                            if (File.Exists(tempFile))
                                                                            {
                                                                                File.Delete(tempFile);
                                                                            }
                                                                        }
                                                                        catch { }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                // An exception while embedding sets the error flag,
                                                // so the partly built PDF is discarded below.
                                                taskData.ErrorMessage = e.Message;
                                                ErrorLog.Instance.Add(new ErrorLogItem(e));
                                                foundError = true;
                                            }
                                        }
                                        else
                                        {
                                            // This message is shown regardless of the ShowMessages
                                            // option, as is the one for a failed library load
                                            // below.
                                            MessageBox.Show(SharedGlobalStringsV1.ProblemBeimInitialisierenenDerPpfDLL);
                                            foundError = true;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        taskData.ErrorMessage = e.Message;
                                        ErrorLog.Instance.Add(new ErrorLogItem(e));
                                        MessageBox.Show(SharedGlobalStringsV1.FehlerBeimLadenDerPpfDLL);
                                        foundError = true;
                                    }
                                    // This flag is true when something went wrong, for example a
                                    // decrypt returned null, an embedded item could not be opened,
                                    // the library failed to unlock or load, or an embed step threw.
                                    // The half-built PDF is then deleted and FullPath is cleared,
                                    // so File.Exists in SaveFile fails and the save is retried.
                                    if (foundError)
                                    {
                                        try
                                        {
                                            if (File.Exists(finalFilePath))
                                            {
                                                File.Delete(finalFilePath);
                                            }
                                        }
                                        catch { }
                                        finalFilePath = "";
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure in the Word steps is logged. Whether SaveFile retries
                                // depends on whether a PDF reached the final path before the
                                // failure.
                                taskData.ErrorMessage = e.Message;
                                ErrorLog.Instance.Add(new ErrorLogItem(e));
                            }
                        }
                        try
                        {
                            // The temp HTML is removed after the Word and embedding steps,
                            // whatever their outcome.
                            File.Delete(tempHTMLFilePath);
                        }
                        catch { }
                    }
                    catch (Exception e)
                    {
                        taskData.ErrorMessage = e.Message;
                        ErrorLog.Instance.Add(new ErrorLogItem(e));
                    }
                    // This runs even after the catch just above, so SaveFile checks the PDF path
                    // or the empty path rather than the temp HTML.
                    taskData.FullPath = finalFilePath;
                }
            }
            catch (Exception e)
            {
                taskData.ErrorMessage = e.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(e));
            }
        }

        /// <summary>
        /// Writes the mail to a temp file in the requested format, moves it to FullPath, and sets
        /// Success only if no step threw. FileTypes values are cast directly to the RDO and Outlook
        /// save-type enums, so their numbers must line up.
        /// </summary>
        private static void SaveEmailAsFileType(Classes.TaskObjects taskObjects, IGetTaskDataFullname taskData, TaskSaveEmails.FileTypes fileType)
        {
            try
            {
                // Default temp file. Some branches below replace it with a .tmp file beside the
                // target or with a fresh system temp file.
                string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".msg");
                // An encrypted original with one of the four MSG types is handled here. Other
                // types fall through to the general RDO branch below.
                if (taskObjects.OriginalEMailRDO is Redemption.RDOEncryptedMessage &&
                    (fileType == TaskSaveEmails.FileTypes.olMSG ||
                    fileType == TaskSaveEmails.FileTypes.olMSGEncryptionRetained ||
                    fileType == TaskSaveEmails.FileTypes.olMSGUnicode ||
                    fileType == TaskSaveEmails.FileTypes.olMSGUnicodeEncryptionRetained))
                {
                    // The 'retained' types save the encrypted message unchanged, as ANSI MSG or as
                    // Unicode MSG.
                    if (fileType == TaskSaveEmails.FileTypes.olMSGEncryptionRetained)
                    {
                        taskObjects.OriginalEMailRDO.SaveAs(tempFile, Redemption.rdoSaveAsType.olMSG);
                    }
                    else if (fileType == TaskSaveEmails.FileTypes.olMSGUnicodeEncryptionRetained)
                    {
                        taskObjects.OriginalEMailRDO.SaveAs(tempFile, Redemption.rdoSaveAsType.olMSGUnicode);
                    }
                    else
                    {
                        // The plain MSG types decrypt first: a Unicode MSG copy is reopened as an
                        // encrypted message and its decrypted message is taken. The copy is
                        // removed, and the decrypted message is saved to a new temp name in the
                        // requested format.
                        taskObjects.OriginalEMailRDO.SaveAs(tempFile, Redemption.rdoSaveAsType.olMSGUnicode);
                        Redemption.RDOEncryptedMessage sourceEMessage = taskObjects.Session.GetMessageFromMsgFile(tempFile, false)
                            as Redemption.RDOEncryptedMessage;
                        Redemption.RDOMail originalMessageWithoutEncryption = sourceEMessage.GetDecryptedMessage();
                        sourceEMessage.Delete();
                        try { File.Delete(tempFile); } catch { }
                        tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".msg");
                        originalMessageWithoutEncryption.SaveAs(tempFile, (Redemption.rdoSaveAsType)fileType);
                        originalMessageWithoutEncryption.Delete();
                    }
                }
                else if (taskObjects.OriginalEMailRDO != null)
                {
                    // HTML and MHTML go through the Outlook object model. The message is saved as
                    // Unicode MSG beside the target under a .tmp name, reopened as a MailItem, and
                    // saved over that same file in the requested format.
                    if (fileType == TaskSaveEmails.FileTypes.olHTML || fileType == TaskSaveEmails.FileTypes.olMHTML)
                    {
                        tempFile = Path.Combine(Path.GetDirectoryName(taskData.FullPath), Path.GetFileNameWithoutExtension(taskData.FullPath) + ".tmp");
                        taskObjects.OriginalEMailRDO.SaveAs(tempFile, Redemption.rdoSaveAsType.olMSGUnicode);
                        var mailItem = (Microsoft.Office.Interop.Outlook.MailItem)taskObjects.OutlookApplication.CreateItemFromTemplate(tempFile);
                        try
                        {
                            // Sets a MAPI property to 0 on the item before saving. If setting it
                            // fails, the save goes ahead anyway.
                            mailItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003",
                            0);
                        }
                        catch { }
                        mailItem.SaveAs(tempFile, (Microsoft.Office.Interop.Outlook.OlSaveAsType)fileType);
                        // The item created from the template is discarded once it has been saved.
                        mailItem.Delete();
                    }
                    else if (fileType == TaskSaveEmails.FileTypes.olMSGEncryptionRetained)
                    {
                        taskObjects.OriginalEMailRDO.SaveAs(tempFile, Redemption.rdoSaveAsType.olMSG);
                    }
                    else if (fileType == TaskSaveEmails.FileTypes.olMSGUnicodeEncryptionRetained)
                    {
                        taskObjects.OriginalEMailRDO.SaveAs(tempFile, Redemption.rdoSaveAsType.olMSGUnicode);
                    }
                    else
                    {
                        // Other types go straight to RDO, with the file type cast to its save
                        // type.
                        taskObjects.OriginalEMailRDO.SaveAs(tempFile, (Redemption.rdoSaveAsType)fileType);
                    }
                }
                else
                {

                    // Without an RDO message, the Outlook MailItem is used. The 'retained' types
                    // map to the Outlook MSG and Unicode MSG save types.
                    if (fileType == TaskSaveEmails.FileTypes.olMSGEncryptionRetained)
                    {
                        taskObjects.EMail.SaveAs(tempFile, Microsoft.Office.Interop.Outlook.OlSaveAsType.olMSG);
                    }
                    else if (fileType == TaskSaveEmails.FileTypes.olMSGUnicodeEncryptionRetained)
                    {
                        taskObjects.EMail.SaveAs(tempFile, Microsoft.Office.Interop.Outlook.OlSaveAsType.olMSGUnicode);
                    }
                    else
                    {
                        // Other types are first saved as Unicode MSG and reopened as a MailItem;
                        // that MSG file is deleted before the final save.
                        taskObjects.EMail.SaveAs(tempFile, Redemption.rdoSaveAsType.olMSGUnicode);
                        var mailItem = (Microsoft.Office.Interop.Outlook.MailItem)taskObjects.OutlookApplication.CreateItemFromTemplate(tempFile);
                        try
                        {
                            System.IO.File.Delete(tempFile);
                        }
                        catch { }
                        // HTML and MHTML are written beside the target under a .tmp name; other
                        // types use a new system temp file.
                        if (fileType == TaskSaveEmails.FileTypes.olHTML || fileType == TaskSaveEmails.FileTypes.olMHTML)
                        {
                            tempFile = Path.Combine(Path.GetDirectoryName(taskData.FullPath), Path.GetFileNameWithoutExtension(taskData.FullPath) + ".tmp");
                        }
                        else
                        {
                            tempFile = Path.GetTempFileName();
                        }
                        try
                        {
                            mailItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003",
                            0);
                        }
                        catch { }
                        mailItem.SaveAs(tempFile, (Microsoft.Office.Interop.Outlook.OlSaveAsType)fileType);
                        mailItem.Delete();
                    }
                }
                // Moves the finished temp file to the target. Success is set only if this and
                // every earlier step returned without an exception.
                Classes.FileHelper.MoveTempFile(tempFile, taskData.FullPath);
                taskData.ProcessStatus = TaskProcessStatus.Success;
            }
            catch (Exception e)
            {
                // On failure the status is left as it was, and the logged message goes to
                // taskData.
                taskData.ErrorMessage = e.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(e));
            }
        }

        /// <summary>
        /// Converts the mail from one body format to another
        /// </summary>
        private static void ConvertAndSaveEmail(Classes.TaskObjects taskObjects, IGetTaskDataFullname taskData, Microsoft.Office.Interop.Outlook.OlBodyFormat bodyFormat)
        {
            // The first temp copy is a .tmp file beside the target and named after it. For
            // example, a target ending in Mail.txt gives Mail.tmp in the same folder.
            var tempFile = Path.Combine(Path.GetDirectoryName(taskData.FullPath), Path.GetFileNameWithoutExtension(taskData.FullPath) + ".tmp");
            try
            {
                // The output type comes from the profile, not from the bodyFormat argument. olPdf
                // becomes olHTML because the PDF route needs an HTML file for Word.
                TaskSaveEmails.FileTypes fileType = taskObjects.Profile.TaskSaveEmails.FileType;
                if (fileType == TaskSaveEmails.FileTypes.olPdf)
                {
                    fileType = TaskSaveEmails.FileTypes.olHTML;
                }

                // The stored message is saved in its default format so that it can be reopened as
                // an Outlook item.
                if (taskObjects.OriginalEMailRDO != null)
                {
                    taskObjects.OriginalEMailRDO.SaveAs(tempFile);
                }
                else
                {
                    taskObjects.EMail.SaveAs(tempFile);
                }
                var mailItem = (Microsoft.Office.Interop.Outlook.MailItem)taskObjects.OutlookApplication.CreateItemFromTemplate(tempFile);
                // The requested body format is set on the reopened item before it is written
                // below.
                mailItem.BodyFormat = bodyFormat;
                try
                {
                    File.Delete(tempFile);
                }
                catch { }
                // The final save goes to a fresh system temp file, which is then moved to
                // FullPath.
                tempFile = Path.GetTempFileName();
                try
                {
                    // Same MAPI property as in SaveEmailAsFileType, set to 0 before saving, with
                    // failures ignored.
                    mailItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003",
                        0);
                }
                catch { }
                mailItem.SaveAs(tempFile, (Microsoft.Office.Interop.Outlook.OlSaveAsType)fileType);
                mailItem.Delete();
                Classes.FileHelper.MoveTempFile(tempFile, taskData.FullPath);
            }
            catch (Exception e)
            {
                // Errors are logged and the status is left unchanged here. The missing target file
                // is what makes SaveFile try again.
                taskData.ErrorMessage = e.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(e));
            }
        }
    }
}
