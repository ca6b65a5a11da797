/*
 * Writes one email or one attachment to disk according to the task's profile. Save applies the
 * profile filters. DoSave works out the destination path and handles a clash with an existing
 * file. SaveFile creates the folder and retries the write up to twenty times, while SaveEmail and
 * SaveEmailAsFileType produce the email in the chosen format, with TXT and PDF built by letting
 * Word convert a temporary HTML export. Most steps come in two forms: one uses the Redemption
 * objects (EMailRDO, AttachmentRDO, OriginalEMailRDO) when EMailRDO is set, the other the Outlook
 * interop objects. Results travel back only through the task data object: FullPath holds the
 * written file, ProcessStatus the outcome and ErrorMessage the collected errors.
 */
using CysaVik.Classes;
using DebenuPDFLibraryDLL1212;
using Decryption;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using static CysaVik.StorageManager;
using Attachment = Microsoft.Office.Interop.Outlook.Attachment;
using Exception = System.Exception;
using IOPath = System.IO.Path;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;

namespace CysaVik
{
    /// <summary>
    /// All members are static and there are no fields, so calls share nothing but the TempSubDir
    /// location and work only on the TaskObjects and task data passed in.
    /// </summary>
    public class FileWriter
    {
        #region public

        /// <summary>
        /// Saves an email or an email attachment
        /// using the options from the TaskSaveEmails or the TaskSaveAttachments
        /// </summary>
        /// <param name="TaskData">taskData.ProcessStatus specifies the success of the save operation</param>
        /// <returns>true if successful, false if not</returns>
        public static bool Save(TaskObjects taskObjects, IGetTaskDataFullname taskData, bool allowNullAttachment = false)
        {
            // at this point, taskData and taskObjects.MailItem is valid

            // the filters are already applied if the user adds attachment and email placeholders to the storage path e.g. [AttachmentExt]
            // => if a storage path for Email and for Attachment file is specified then we need to apply the filters twice
            // if only the attachment path is specified for attachments then the filters are already applied through the attachment placeholders like [AttachmentName] in the storage path and we don't need to recheck the filters
            // if only the email path for email is specified then also the filters have already been applied through an email placeholder in the storage path

            // to avoid applying the filters twice, we need to determine whether the storage path contains any of these placeholders

            bool isMatch = taskObjects.Profile.Filter.IsValidMail(taskObjects.EmailInfo);

            // This flag short-circuits the OR below. An attachment task with a common folder,
            // whose attachment also passes the embedding-type check, is accepted without
            // IsValidAttachment being evaluated at all.
            bool areEmbeddedMailsSavedInDifferentLocation = taskObjects.TaskType == Task.Types.SaveAttachment && !string.IsNullOrEmpty(taskObjects.CommonFolderPath); //  commonFolderPath is only supplied to TaskSaveAttachments when the user has filled the tbCommonStorageDirectory

            if (isMatch)
            {
                if (areEmbeddedMailsSavedInDifferentLocation)
                {
                    // Narrows the common-folder case to attachments whose embedding type the
                    // profile's EmbeddedMessageHandling accepts. When this returns false, the
                    // attachment must pass IsValidAttachment instead, like any other.
                    areEmbeddedMailsSavedInDifferentLocation = taskObjects.Profile.Filter.IsValidEmbeddingType(taskObjects.Attachment, taskObjects.AttachmentRDO, taskObjects.Profile.EmbeddedMessageHandling);
                }

                // The Redemption overload is chosen whenever an EMailRDO exists and receives only
                // the RDO attachment. The Outlook overload also receives the mail item.
                // allowNullAttachment is forwarded unchanged to both.
                if (taskObjects.EMailRDO != null)
                {
                    isMatch &= areEmbeddedMailsSavedInDifferentLocation || taskObjects.Profile.Filter.IsValidAttachment(taskObjects.AttachmentRDO, taskObjects.Profile.EmbeddedMessageHandling, allowNullAttachment);
                }
                else
                {
                    isMatch &= areEmbeddedMailsSavedInDifferentLocation || taskObjects.Profile.Filter.IsValidAttachment(taskObjects.EMail, taskObjects.Attachment, taskObjects.Profile.EmbeddedMessageHandling, allowNullAttachment);
                }
            }

            // A non-matching item is not written and is not an error. It gets NoMatch, and Save
            // returns false just as for a failed write, so callers must read ProcessStatus to tell
            // the two apart.
            if (isMatch)
            {
                DoSave(taskObjects, taskData);
            }
            else
            {
                taskData.ProcessStatus = TaskData.TaskProcessStatus.NoMatch;
            }

            // Runs on both branches, after DoSave has finished or been skipped, before the status
            // is read.
            OutlookHelper.Collect();

            // Only Success yields true; NoMatch, NotOverwritten and Error all yield false.
            return taskData.ProcessStatus == TaskData.TaskProcessStatus.Success;
        }

        #endregion public

        #region internal

        /// <summary>
        /// Appends the extension of the profile's email file type to a path that has none yet, and
        /// returns attachment paths unchanged. olOriginal is first resolved from the body format:
        /// an HTML body gets the olHTML extension, a plain or unspecified one the olTXT extension.
        /// SaveEmail writes to exactly this path with its own copy of the mapping, so the two must
        /// stay in step or format and extension disagree.
        /// </summary>
        private static string GetFinalFileName(TaskObjects taskObjects, string path)
        {
            if (taskObjects.TaskType != Task.Types.SaveEmail)
            {
                return path;
            }

            var fileType = taskObjects.Profile.TaskSaveEmails.FileType;
            var extension = TaskSaveEmails.GetFileTypeAsFileExtension(fileType);
            var bodyFormat = OlBodyFormat.olFormatUnspecified;
            if (taskObjects.EMailRDO != null)
            {
                // The Redemption BodyFormat is cast, so its numbers are taken to match
                // OlBodyFormat.
                bodyFormat = (OlBodyFormat)taskObjects.EMailRDO.BodyFormat;
            }
            else
            {
                bodyFormat = taskObjects.EMail.BodyFormat;
            }

            if (fileType == TaskSaveEmails.FileTypes.olOriginal)
            {
                // A body format outside these four cases leaves fileType at olOriginal, and the
                // extension recomputed below then equals the one already found.
                switch (bodyFormat) //Outlook BodyFormats [OlBodyFormat (Outlook)]
                {
                    case OlBodyFormat.olFormatPlain:
                        fileType = TaskSaveEmails.FileTypes.olTXT;
                        break;

                    case OlBodyFormat.olFormatRichText:
                        fileType = TaskSaveEmails.FileTypes.olRTF;
                        break;

                    case OlBodyFormat.olFormatHTML:
                        fileType = TaskSaveEmails.FileTypes.olHTML;
                        break;

                    case OlBodyFormat.olFormatUnspecified: //olFormatUnspecified means the email's body format cannot be determined;
                        fileType = TaskSaveEmails.FileTypes.olTXT;
                        break;
                }
                extension = TaskSaveEmails.GetFileTypeAsFileExtension(fileType);
            }

            // Plain concatenation with no separator: a storage path ending in \Offer becomes
            // \Offer followed by whatever GetFileTypeAsFileExtension returned.
            return path + extension;
        }

        /// <summary>
        /// Computes where an attachment would be stored, with the common-folder choice, the .attlnk
        /// suffix removal and the clash rule, but writes nothing. Unlike DoSave it does not
        /// consider zip entries and does not add an email extension. errorMessage carries only what
        /// the storage manager reports. An exception is logged and the path computed so far is
        /// returned.
        /// </summary>
        public static string GetZIPFilePath(TaskObjects taskObjects, IGetTaskDataFullname taskData, out string errorMessage)
        {
            string path = "";
            errorMessage = "";
            try
            {
                StorageManager storageManager = taskObjects.StorageManager;

                // determine the storage path for the attachment only... do not determine a unique filename
                if (!string.IsNullOrEmpty(taskObjects.CommonFolderPath))
                {
                    // A common folder takes precedence; within each case the Redemption variant is
                    // used when EMailRDO is set, the Outlook one otherwise.
                    if (taskObjects.EMailRDO != null)
                        path = storageManager.GetStoragePathCombinedRDO(taskObjects, taskObjects.CommonFolderPath, out errorMessage);
                    else
                        path = storageManager.GetStoragePathCombinedO(taskObjects, taskObjects.CommonFolderPath, out errorMessage);
                }
                else if (taskObjects.EMailRDO != null)
                {
                    path = storageManager.GetStoragePathCombinedRDO(taskObjects, out errorMessage);
                }
                else
                {
                    path = storageManager.GetStoragePathCombinedO(taskObjects, out errorMessage);
                }

                // An empty result means the storage manager could not build a path; the caller
                // gets the empty string with errorMessage as the storage manager set it.
                if (string.IsNullOrEmpty(path))
                {
                    return path;
                }

                var tda = taskData as TaskDataSaveAttachments;
                // A linked attachment is saved to a temp file holding, as UTF-8 text, the path of
                // the linked file. The storage path is taken to end with the same suffix as the
                // original attachment name, so its last seven characters are cut:
                // D:\Out\plan.docx.attlnk becomes D:\Out\plan.docx. The temp file is then deleted,
                // with failures ignored.
                if (tda != null && tda.OriginalAttachmentName.EndsWith(".attlnk"))
                {
                    var linkFilePath = AppData.GetTempFileName();
                    if (taskObjects.AttachmentRDO != null)
                        taskObjects.AttachmentRDO.SaveAsFile(linkFilePath);
                    else
                        taskObjects.Attachment.SaveAsFile(linkFilePath);
                    var linkedFileExtension = IOPath.GetExtension(File.ReadAllText(linkFilePath, Encoding.UTF8));
                    path = path.Substring(0, path.Length - ".attlnk".Length);
                    try { File.Delete(linkFilePath); } catch { }
                }

                // Only renames the path: Overwrite keeps it, and an option without a case, such as
                // Cancel, keeps it too.
                if (File.Exists(path))
                {
                    switch (storageManager.ExistsOption)
                    {
                        case StorageManager.FileExistsOption.Overwrite:
                            break;

                        case StorageManager.FileExistsOption.AddNumbering:
                            path = StorageManager.GetFilenameWithNumber(path);
                            break;

                        case StorageManager.FileExistsOption.AddDateProcessed:
                        case StorageManager.FileExistsOption.AddTimeProcessed:
                            // Date and time options share one helper, which receives the option
                            // itself together with the processed date.
                            path = StorageManager.GetFilenameWithDateProcessed(path, storageManager.ExistsOption, taskObjects.ProcessedDate);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logged; errorMessage is not filled from the exception.
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
            }
            return path;
        }

        /// <summary>
        /// Called by the public methods to actually save the email or the attachment
        /// </summary>
        /// <param name="taskObjects"></param>
        /// <param name="taskData">taskData.ProcessStatus specifies the success of the save operation</param>
        /// <remarks>original attachments need to be extracted directly between StorageManager.GetStoragePathCombined and TaskSaveAttachments.SaveAttachment because the attachments are deleted from disk once the email gets unset by calling taskObjects.SetMailItemToNull</remarks>
        private static void DoSave(TaskObjects taskObjects, IGetTaskDataFullname taskData)
        {
            // Error is set first, so every early return and every caught exception below leaves
            // the task marked failed. Only a successful SaveFile, or one of the clash cases,
            // changes it.
            taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
            try
            {
                StorageManager storageManager = taskObjects.StorageManager;
                var error = "";
                // Common-folder branch: the attachment goes to the common folder. An entry taken
                // from a zip archive gets its whole path from the ZipManager inside that folder
                // instead of from the storage path.
                if (taskObjects.TaskType == Task.Types.SaveAttachment && !string.IsNullOrEmpty(taskObjects.CommonFolderPath)) //  commonFolderPath is only supplied to TaskSaveAttachments when the user has filled the tbCommonStorageDirectory
                {
                    if (taskObjects.ZipEntry != null)
                    {
                        taskData.FullPath = taskObjects.Profile.TaskSaveAttachments.ZipManager.GetDestinationPath(taskObjects.ZipArchiveName, taskObjects.ZipEntry.FileName, taskObjects.CommonFolderPath);
                    }
                    else
                    {
                        // determine the storage path for the attachment only... do not determine a unique filename
                        if (taskObjects.EMailRDO != null)
                            taskData.FullPath = storageManager.GetStoragePathCombinedRDO(taskObjects, taskObjects.CommonFolderPath, out error);
                        else
                            taskData.FullPath = storageManager.GetStoragePathCombinedO(taskObjects, taskObjects.CommonFolderPath, out error);
                    }
                }
                else
                {
                    // determine the storage path for the attachment or for the email
                    if (taskObjects.EMailRDO != null)
                        taskData.FullPath = storageManager.GetStoragePathCombinedRDO(taskObjects, out error);
                    else
                        taskData.FullPath = storageManager.GetStoragePathCombinedO(taskObjects, out error);

                    // In the normal branch a zip entry keeps only the directory of the computed
                    // storage path, and the ZipManager supplies the rest. A storage path D:\Out\x
                    // hands only D:\Out to GetDestinationPath, together with the archive name and
                    // the entry's file name.
                    if (taskObjects.ZipEntry != null && !string.IsNullOrEmpty(taskData.FullPath))
                    {
                        taskData.FullPath = taskObjects.Profile.TaskSaveAttachments.ZipManager.GetDestinationPath(taskObjects.ZipArchiveName, taskObjects.ZipEntry.FileName, IOPath.GetDirectoryName(taskData.FullPath));
                    }
                }

                // An empty path ends the save with status Error. The storage manager's own message
                // is preferred, and the shared placeholder message is used only when it gave none.
                if (string.IsNullOrEmpty(taskData.FullPath))
                {
                    taskData.ErrorMessage = !string.IsNullOrEmpty(error) ? error : SharedGlobalStrings.DateiinhaltsplatzhalterKonnteNichtAngewendetWerden;
                    return;
                }

                var tda = taskData as TaskDataSaveAttachments;
                // Same suffix removal as in GetZIPFilePath. It has to come before GetFinalFileName
                // and the existence check, so that both work on the name without .attlnk.
                if (tda != null && tda.OriginalAttachmentName.EndsWith(".attlnk"))
                {
                    var linkFilePath = AppData.GetTempFileName();
                    if (taskObjects.AttachmentRDO != null)
                        taskObjects.AttachmentRDO.SaveAsFile(linkFilePath);
                    else
                        taskObjects.Attachment.SaveAsFile(linkFilePath);
                    var linkedFileExtension = IOPath.GetExtension(File.ReadAllText(linkFilePath, Encoding.UTF8));
                    taskData.FullPath = taskData.FullPath.Substring(0, taskData.FullPath.Length - ".attlnk".Length);
                    try { File.Delete(linkFilePath); } catch { }
                }
                // For email tasks this adds the extension, so the existence check below tests the
                // name that will actually be written.
                taskData.FullPath = GetFinalFileName(taskObjects, taskData.FullPath);

                if (File.Exists(taskData.FullPath)) // file exists in the filesystem
                {
                    // Each option either renames and saves, or decides the outcome without saving.
                    // An ExistsOption with no case here leaves the status at Error.
                    switch (storageManager.ExistsOption)
                    {
                        case StorageManager.FileExistsOption.Overwrite:

                            // delete the file to be overwritten first
                            // so if the new file cannot be saved for whatever reason then no file gets saved
                            bool attlnk = tda != null && tda.OriginalAttachmentName.EndsWith(".attlnk");

                            // A file that disappears between the existence check and the delete is
                            // not an error. Any other delete failure is logged, stored in
                            // ErrorMessage and, with ShowMessages on, shown, after which the
                            // existence check below fails the task.
                            try
                            {
                                if (!attlnk)
                                    File.Delete(taskData.FullPath);
                            }
                            catch (FileNotFoundException)
                            {
                            }
                            catch (Exception e)
                            {
                                taskData.ErrorMessage = e.Message;
                                ErrorLog.Instance.Add(new ErrorLogItem(e, ""));

                                if (Options.Instance.Processing.ShowMessages)
                                {
                                    MessageBox.Show(string.Format(SharedGlobalStrings.FehlerBeimLöschenDerZuÜberschreibendenDatei + ": \"{0}\" - ", taskData.FullPath) + e.Message);
                                }
                            }

                            // The existing file behind a linked attachment is left in place, and
                            // the task reports NotOverwritten without writing anything.
                            if (attlnk)
                            {
                                taskData.ProcessStatus = TaskData.TaskProcessStatus.NotOverwritten;
                                break;
                            }

                            // If the old file survived the delete attempt, nothing is written and
                            // the task stays at Error rather than saving over a file that could
                            // not be removed.
                            if (File.Exists(taskData.FullPath))
                            {
                                taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                                break;
                            }

                            // If SaveFile fails, the status keeps the Error set at the top of the
                            // method.
                            if (SaveFile(taskObjects, taskData))
                            {
                                taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                            }
                            break;

                        case StorageManager.FileExistsOption.AddNumbering:
                            // The numbered name from GetFilenameWithNumber is written directly. It
                            // is not checked against existing files again here.
                            taskData.FullPath = StorageManager.GetFilenameWithNumber(taskData.FullPath);

                            if (SaveFile(taskObjects, taskData))
                            {
                                taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                            }

                            break;

                        case StorageManager.FileExistsOption.AddDateProcessed:
                            // GetFilenameWithDateProcessed receives the current option, which
                            // selects the date form here and the time form in the next case,
                            // stamped from ProcessedDate.
                            taskData.FullPath = StorageManager.GetFilenameWithDateProcessed(taskData.FullPath, storageManager.ExistsOption, taskObjects.ProcessedDate);

                            if (SaveFile(taskObjects, taskData))
                            {
                                taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                            }

                            break;

                        case StorageManager.FileExistsOption.AddTimeProcessed:
                            taskData.FullPath = StorageManager.GetFilenameWithDateProcessed(taskData.FullPath, storageManager.ExistsOption, taskObjects.ProcessedDate);

                            if (SaveFile(taskObjects, taskData))
                            {
                                taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                            }

                            break;

                        // Cancel leaves the existing file untouched and reports NotOverwritten.
                        case StorageManager.FileExistsOption.Cancel:
                            taskData.ProcessStatus = TaskData.TaskProcessStatus.NotOverwritten;
                            break;
                    }
                }
                else if (SaveFile(taskObjects, taskData))
                {
                    taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                }
            }
            catch (Exception e)
            {
                // Exceptions from path building or the .attlnk handling end here. The status stays
                // Error and the message is kept for the caller.
                taskData.ErrorMessage = e.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(e, ""));
            }
        }

        /// <summary>
        /// save MailItem or Attachment to taskData.FullPath
        /// </summary>
        /// <param name="taskObjects"></param>
        /// <param name="taskData"></param>
        /// <returns>true if file exists after operation</returns>
        private static bool SaveFile(TaskObjects taskObjects, IGetTaskDataFullname taskData)
        {
            // When a zip archive is only pseudo-saved, a target ending in .zip (case-insensitive
            // through ToLower) reports success without writing. The caller then carries on as if
            // the archive were stored.
            if (taskObjects.PseudoSaveZipArchive && taskData.FullPath.ToLower().EndsWith(".zip"))
            {
                return true;
            }

            bool success = false;
            // The starting message names the target, using different resource strings for email
            // and attachment. Later errors are appended after " | " only if the text is not
            // already contained, so twenty identical failures add one entry.
            string errorMessage = taskObjects.TaskType == Task.Types.SaveEmail ? string.Format(SharedGlobalStrings.FehlerBeimSpeichernDerEmail + ": \"{0}\"", taskData.FullPath) : string.Format(SharedGlobalStrings.FehlerBeimSpeichernDesAnhangs + ": \"{0}\" - ", taskData.FullPath);

            try
            {
                // Creates the destination folder and any missing parents. A failure here returns
                // false at once, without any retry and without the message box.
                Directory.CreateDirectory(IOPath.GetDirectoryName(taskData.FullPath));
            }
            catch (Exception e)
            {
                taskData.ErrorMessage = e.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(e, ""));
                return false;
            }
            // Up to 20 attempts. FullPath is restored at the start of each because SaveEmail may
            // leave it elsewhere: at the temporary .htm file, or at an empty string after a failed
            // PDF embed.
            var fullPath = taskData.FullPath;
            for (int i = 1; i <= 20; i++)
            {
                taskData.FullPath = fullPath;
                try
                {
                    if (taskObjects.TaskType == Task.Types.SaveEmail)
                    {
                        // SaveEmail catches its own exceptions and reports through
                        // taskData.ErrorMessage. A failed email attempt therefore shows only as a
                        // missing file, and its message is merged here.
                        SaveEmail(taskObjects, taskData);
                        if (!string.IsNullOrEmpty(taskData.ErrorMessage) && !errorMessage.Contains(taskData.ErrorMessage))
                            errorMessage += " | " + taskData.ErrorMessage;
                    }
                    else if (taskObjects.TaskType == Task.Types.SaveAttachment)
                    {
                        // extract the attachment file out of the zip archive
                        if (taskObjects.ZipEntry != null)
                        {
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                // Encrypted entries are opened with the profile's stored zip
                                // password after AESEncryption.Decrypt, and plain entries are
                                // extracted directly. Both go to memory first, so the target file
                                // is created only after extraction has returned.
                                if (taskObjects.ZipEntry.UsesEncryption)
                                {
                                    taskObjects.ZipEntry.ExtractWithPassword(memoryStream, AESEncryption.Decrypt(taskObjects.Profile.TaskSaveAttachments.ZipManager.Password, "<zip-password-key>"));
                                }
                                else
                                {
                                    taskObjects.ZipEntry.Extract(memoryStream);
                                }
                                // FileMode.Create replaces any file at the target. Flush(true)
                                // pushes the data to disk before the existence check further down.
                                using (FileStream fileStream = new FileStream(taskData.FullPath, FileMode.Create, FileAccess.Write))
                                {
                                    // write the decrypted data to the new file
                                    memoryStream.WriteTo(fileStream);
                                    fileStream.Flush(true);
                                    fileStream.Close();
                                }
                                memoryStream.Close();
                            }

                            // The extracted file gets the email's received date. With
                            // ExtractFilesToSubFolder, the folder containing it gets the same
                            // date.
                            FileHelper.SetFileDate(taskData.FullPath, taskObjects.EmailInfo.ReceivedDate);
                            if (taskObjects.Profile.TaskSaveAttachments.ZipManager.ExtractFilesToSubFolder)
                            {
                                FileHelper.SetFolderDate(IOPath.GetDirectoryName(taskData.FullPath), taskObjects.EmailInfo.ReceivedDate);
                            }
                        }
                        // extract the attachment file in the email
                        else
                        {
                            // The attachment is written to a temp file first; MoveTempFile then
                            // puts it at FullPath with the received date.
                            string tempPath = AppData.GetTempFileName();

                            if (taskObjects.AttachmentRDO != null)
                                taskObjects.AttachmentRDO.SaveAsFile(tempPath);
                            else
                                taskObjects.Attachment.SaveAsFile(tempPath);   // this is one of the two spots where the attachment is extracted to disk

                            var tda = taskData as TaskDataSaveAttachments;
                            // For a linked attachment, the temp file holds the linked file's path
                            // as UTF-8 text. Copying that file over the temp file (overwrite true)
                            // replaces the link text with the linked content, so the moved file
                            // carries the real data.
                            if (tda != null && tda.OriginalAttachmentName.EndsWith(".attlnk"))
                            {
                                File.Copy(File.ReadAllText(tempPath, Encoding.UTF8), tempPath, true);  // copy the actual file behind the link
                            }

                            FileHelper.MoveTempFile(tempPath, taskData.FullPath, taskObjects.EmailInfo.ReceivedDate);
                        }
                    }

                    // Success is judged only by a file existing at FullPath afterwards, not by
                    // whether anything threw.
                    success = File.Exists(taskData.FullPath);
                    if (success)
                        break;
                }
                catch (COMException comEx)
                {
                    // COM failures are logged and their message merged, then the loop waits 2000
                    // ms before the next try. If all 20 attempts fail this way, the method blocks
                    // for about 40 seconds.
                    ErrorLog.Instance.Add(new ErrorLogItem(comEx, ""));
                    if (!errorMessage.Contains(comEx.Message))
                        errorMessage += " | " + comEx.Message;

                    System.Threading.Thread.Sleep(2000);
                }
                catch (Exception ex)
                {
                    // Other exceptions are logged and retried immediately, with no pause.
                    ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                    if (!errorMessage.Contains(ex.Message))
                        errorMessage += " | " + ex.Message;
                }
            }

            // After the last failed attempt, the collected text replaces ErrorMessage. With
            // ShowMessages on, it is also shown in a message box that blocks until dismissed.
            if (!success)
            {
                taskData.ErrorMessage = errorMessage;
                if (Options.Instance.Processing.ShowMessages)
                {
                    MessageBox.Show(errorMessage);
                }
            }

            return success;
        }

        /// <summary>
        /// Saves the email item to tempFilename (taskData.FullPath)
        /// </summary>
        /// <param name="taskObjects"></param>
        /// <param name="taskData"></param>
        /// <exception cref="IOException"> query this exception</exception>
        private static void SaveEmail(TaskObjects taskObjects, IGetTaskDataFullname taskData)
        {
            // don't worry about any potential duplicate file names...
            // ...because they've already been checked!

            try
            {
                // Produces the email at taskData.FullPath in the profile's format and sets
                // ProcessStatus. Errors are caught in this method and written only to
                // ErrorMessage, so callers see a failure as a missing file. Most formats go
                // straight to SaveEmailAsFileType; TXT and PDF are made by converting a temporary
                // HTML export in Word.
                OlBodyFormat bodyFormat = OlBodyFormat.olFormatUnspecified;
                TaskSaveEmails.FileTypes newFileType = taskObjects.Profile.TaskSaveEmails.FileType;

                if (taskObjects.EMailRDO != null)
                    bodyFormat = (OlBodyFormat)taskObjects.EMailRDO.BodyFormat;
                else
                    bodyFormat = taskObjects.EMail.BodyFormat;

                //////////////////////////////////////////
                // 1) determine new file type (olOriginal/olMSG...)
                if (newFileType == TaskSaveEmails.FileTypes.olOriginal)
                {
                    // Same olOriginal mapping as in GetFinalFileName; a change in one must be made
                    // in the other, since the extension already chosen there is kept.
                    switch (bodyFormat) // Outlook BodyFormats [OlBodyFormat (Outlook)]
                    {
                        case OlBodyFormat.olFormatPlain:
                            newFileType = TaskSaveEmails.FileTypes.olTXT;
                            break;

                        case OlBodyFormat.olFormatRichText:
                            newFileType = TaskSaveEmails.FileTypes.olRTF;
                            break;

                        case OlBodyFormat.olFormatHTML:
                            newFileType = TaskSaveEmails.FileTypes.olHTML;
                            break;

                        case OlBodyFormat.olFormatUnspecified: // olFormatUnspecified - The email's body format cannot be determined
                            newFileType = TaskSaveEmails.FileTypes.olTXT;
                            break;
                    }
                    SaveEmailAsFileType(taskObjects, taskData, newFileType);
                }
                else if (new List<TaskSaveEmails.FileTypes>() { TaskSaveEmails.FileTypes.olMSG, TaskSaveEmails.FileTypes.olMSGUnicode, TaskSaveEmails.FileTypes.olRFC822, TaskSaveEmails.FileTypes.olTemplate, TaskSaveEmails.FileTypes.olMSGEncryptionRetained, TaskSaveEmails.FileTypes.olMSGUnicodeEncryptionRetained, TaskSaveEmails.FileTypes.olRFC822EncryptionRetained }.Contains(newFileType))
                {
                    SaveEmailAsFileType(taskObjects, taskData, newFileType); // Redemption detects when the email is an encrypted email and uses the proper Redemption.rdoSaveAsType
                }
                else if (new List<TaskSaveEmails.FileTypes>() { TaskSaveEmails.FileTypes.olTXT }.Contains(newFileType))
                {
                    // TXT via Word: the final path is set aside while FullPath points to a .htm in
                    // the app temp folder. The Stopwatch timestamp in the prefix gives each run
                    // its own name, which the clean-up below relies on.
                    var finalPathName = taskData.FullPath;
                    try
                    {
                        var filePrefix = string.Format("IXDEVOFileWriter_{0}_Temp", Stopwatch.GetTimestamp());
                        string fullPath = AppData.GetTempPath(filePrefix + ".htm");
                        taskData.FullPath = fullPath;
                        SaveEmailAsFileType(taskObjects, taskData, TaskSaveEmails.FileTypes.olHTML);
                        // SaveEmailAsFileType sets Success on its own. The status is put back to
                        // Error so that only a finished Word conversion reports Success.
                        taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                        // If the HTML export is missing, nothing more happens. FullPath still
                        // names the missing temp file, so SaveFile's existence check fails and it
                        // tries again.
                        if (File.Exists(taskData.FullPath))
                        {
                            var wordApp = taskObjects.WordApplication;
                            // Each Word step is surrounded by AppData.GetWordPause() waits.
                            // Type.Missing fills every optional argument that Word should default.
                            Thread.Sleep(AppData.GetWordPause());
                            var wordDocs = wordApp.Documents;
                            object FileName = taskData.FullPath;
                            var ConfirmConversions = Type.Missing;
                            var ReadOnly = Type.Missing;
                            var AddToRecentFiles = Type.Missing;
                            var PasswordDocument = Type.Missing;
                            var PasswordTemplate = Type.Missing;
                            var Revert = Type.Missing;
                            var WritePasswordDocument = Type.Missing;
                            var WritePasswordTemplate = Type.Missing;
                            var Format = Type.Missing;
                            var OpenEncoding = Type.Missing;
                            // The document is opened invisibly; only Visible is given a value.
                            object Visible = false;
                            var OpenAndRepair = Type.Missing;
                            var DocumentDirection = Type.Missing;
                            var NoEncodingDialog = Type.Missing;
                            var XMLTransform = Type.Missing;
                            var doc = wordDocs.Open(ref FileName, ref ConfirmConversions, ref ReadOnly, ref AddToRecentFiles, ref PasswordDocument, ref PasswordTemplate, ref Revert, ref WritePasswordDocument, ref WritePasswordTemplate, ref Format, ref OpenEncoding, ref Visible, ref OpenAndRepair, ref DocumentDirection, ref NoEncodingDialog, ref XMLTransform);
                            Thread.Sleep(AppData.GetWordPause());
                            //Export as text
                            object objFileName = finalPathName;
                            // SaveAs2 with wdFormatText writes the converted text straight to the
                            // final path, not to a temp file.
                            object FileFormat = Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatText;
                            var LockComments = Type.Missing;
                            var Password = Type.Missing;
                            var AddToRecentFiles2 = Type.Missing;
                            var WritePassword = Type.Missing;
                            var WriteReadOnlyRecommended = Type.Missing;
                            var EmbedTrueTypeFonts = Type.Missing;
                            var SaveNativePictureFormat = Type.Missing;
                            var SaveFormsData = Type.Missing;
                            var SaveAsAOCELetter = Type.Missing;
                            var Encoding = Type.Missing;
                            var InsertLineBreaks = Type.Missing;
                            var AllowSubstitutions = Type.Missing;
                            var LineEnding = Type.Missing;
                            var AddBiDiMarks = Type.Missing;
                            var CompatibilityMode = Type.Missing;
                            doc.SaveAs2(ref objFileName, ref FileFormat, ref LockComments, ref Password, ref AddToRecentFiles2, ref WritePassword, ref WriteReadOnlyRecommended, ref EmbedTrueTypeFonts, ref SaveNativePictureFormat, ref SaveFormsData, ref SaveAsAOCELetter, ref Encoding, ref InsertLineBreaks, ref AllowSubstitutions, ref LineEnding, ref AddBiDiMarks, ref CompatibilityMode);
                            Thread.Sleep(AppData.GetWordPause());
                            //Close Word
                            object SaveChanges = Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges;
                            var OriginalFormat = Type.Missing;
                            var RouteDocument = Type.Missing;
                            // The document is closed without saving, so the temp HTML stays as it
                            // was. The .htm and every temp directory whose name starts with the
                            // same prefix are then deleted, ignoring failures.
                            doc.Close(ref SaveChanges, ref OriginalFormat, ref RouteDocument);
                            try { File.Delete(fullPath); } catch { /*no concern*/ }
                            foreach (var dir in Directory.EnumerateDirectories(AppData.GetTempDirectory(), filePrefix + "*"))
                            {
                                try { Directory.Delete(dir, true); } catch { /*no concern*/ }
                            }
                            // FullPath points back at the text file, which gets the received date
                            // and Success.
                            taskData.FullPath = finalPathName;
                            FileHelper.SetFileDate(taskData.FullPath, taskObjects.EmailInfo.ReceivedDate);
                            taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                        }
                    }
                    catch
                    {
                        // Any failure in the Word route falls back to writing TXT directly through
                        // SaveEmailAsFileType at the final path.
                        taskData.FullPath = finalPathName;
                        SaveEmailAsFileType(taskObjects, taskData, newFileType);
                    }
                }
                else if (new List<TaskSaveEmails.FileTypes>() { TaskSaveEmails.FileTypes.olRTF, TaskSaveEmails.FileTypes.olDoc }.Contains(newFileType))
                {
                    SaveEmailAsFileType(taskObjects, taskData, newFileType);
                }
                else if (new List<TaskSaveEmails.FileTypes>() { TaskSaveEmails.FileTypes.olHTML, TaskSaveEmails.FileTypes.olMHTML }.Contains(newFileType))
                {
                    SaveEmailAsFileType(taskObjects, taskData, newFileType);
                }
                else if (newFileType == TaskSaveEmails.FileTypes.olPdf)
                {
                    // PDF uses the same temp-HTML-through-Word route as TXT, but exports a PDF and
                    // may then embed files into it. There is no fallback here: a failure only
                    // fills ErrorMessage.
                    var finalPathName = taskData.FullPath;
                    try
                    {
                        var filePrefix = string.Format("IXDEVOFileWriter_{0}_Temp", Stopwatch.GetTimestamp());
                        string fullPath = AppData.GetTempPath(filePrefix + ".htm");
                        taskData.FullPath = fullPath;
                        SaveEmailAsFileType(taskObjects, taskData, TaskSaveEmails.FileTypes.olHTML);
                        taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;
                        if (File.Exists(taskData.FullPath))
                        {
                            try
                            {
                                var wordApp = taskObjects.WordApplication;
                                Thread.Sleep(AppData.GetWordPause());
                                var wordDocs = wordApp.Documents;
                                object FileName = taskData.FullPath;
                                var ConfirmConversions = Type.Missing;
                                var ReadOnly = Type.Missing;
                                var AddToRecentFiles = Type.Missing;
                                var PasswordDocument = Type.Missing;
                                var PasswordTemplate = Type.Missing;
                                var Revert = Type.Missing;
                                var WritePasswordDocument = Type.Missing;
                                var WritePasswordTemplate = Type.Missing;
                                var Format = Type.Missing;
                                var OpenEncoding = Type.Missing;
                                object Visible = false;
                                var OpenAndRepair = Type.Missing;
                                var DocumentDirection = Type.Missing;
                                var NoEncodingDialog = Type.Missing;
                                var XMLTransform = Type.Missing;
                                var doc = wordDocs.Open(ref FileName, ref ConfirmConversions, ref ReadOnly, ref AddToRecentFiles, ref PasswordDocument, ref PasswordTemplate, ref Revert, ref WritePasswordDocument, ref WritePasswordTemplate, ref Format, ref OpenEncoding, ref Visible, ref OpenAndRepair, ref DocumentDirection, ref NoEncodingDialog, ref XMLTransform);
                                Thread.Sleep(AppData.GetWordPause());
                                // Paper size is applied unless the profile says IgnoreProfile,
                                // while orientation is set every time. Both profile values are
                                // cast straight to Word's enums, so their numbers must match
                                // Word's.
                                if (taskObjects.Profile.TaskSaveEmails.PDFOptions.PaperSize != PDFOptions.PaperSizes.IgnoreProfile)
                                    doc.PageSetup.PaperSize = (Microsoft.Office.Interop.Word.WdPaperSize)taskObjects.Profile.TaskSaveEmails.PDFOptions.PaperSize;
                                doc.PageSetup.Orientation = (Microsoft.Office.Interop.Word.WdOrientation)taskObjects.Profile.TaskSaveEmails.PDFOptions.Orientation;
                                try
                                {
                                    //Set Arial Font  
                                    if (Options.Instance.Processing.UseArialForPDFFiles)
                                    {
                                        // With UseArialForPDFFiles on, the whole content range is
                                        // set to Arial. Any failure is ignored and the HTML fonts
                                        // stay.
                                        object start = doc.Content.Start;
                                        object end = doc.Content.End;
                                        doc.Range(ref start, ref end).Font.Name = "Arial";
                                    }
                                }
                                catch { }
                                try
                                {
                                    //Set InlineShape width...
                                    foreach (Microsoft.Office.Interop.Word.InlineShape shape in doc.InlineShapes)
                                    {
                                        // Pictures wider than the printable width are shrunk in
                                        // proportion. Example: page width 612 pt with 72 pt
                                        // margins each gives maxwidth 468. A 936 pt wide shape
                                        // gets ratio 468 / 936 * 100 = 50, so width and height are
                                        // both scaled to 50 percent. Failures are ignored.
                                        var maxwidth = doc.PageSetup.PageWidth - doc.PageSetup.LeftMargin - doc.PageSetup.RightMargin; //could also use ...TopMargin/BottomMargin for height
                                        if (shape.Width > maxwidth)
                                        {
                                            var ratio = (maxwidth) / (shape.Width) * 100;
                                            shape.ScaleWidth = ratio;
                                            shape.ScaleHeight = ratio;
                                        }
                                    }
                                }
                                catch { }
                                // After a last pause, the whole document is exported to the final
                                // path as PDF, optimized for print, without bookmarks, with
                                // structure tags and without opening it.
                                Thread.Sleep(AppData.GetWordPause());
                                //Export as pdf
                                doc.ExportAsFixedFormat(
                                    OutputFileName: finalPathName,
                                    ExportFormat: Microsoft.Office.Interop.Word.WdExportFormat.wdExportFormatPDF,
                                    OpenAfterExport: false,
                                    OptimizeFor: Microsoft.Office.Interop.Word.WdExportOptimizeFor.wdExportOptimizeForPrint,
                                    Range: Microsoft.Office.Interop.Word.WdExportRange.wdExportAllDocument,
                                    From: 1,
                                    To: 1,
                                    Item: Microsoft.Office.Interop.Word.WdExportItem.wdExportDocumentContent,
                                    IncludeDocProps: false,
                                    KeepIRM: true,
                                    CreateBookmarks: Microsoft.Office.Interop.Word.WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                                    DocStructureTags: true,
                                    BitmapMissingFonts: true,
                                    UseISO19005_1: false,
                                    FixedFormatExtClassPtr: Type.Missing);
                                Thread.Sleep(AppData.GetWordPause());
                                //Close Word
                                object SaveChanges = Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges;
                                var OriginalFormat = Type.Missing;
                                var RouteDocument = Type.Missing;
                                // As in the TXT branch, Word closes the document unsaved, and the
                                // temp HTML and prefix-named directories are removed quietly.
                                doc.Close(ref SaveChanges, ref OriginalFormat, ref RouteDocument);
                                try { File.Delete(fullPath); } catch { /*no concern*/ }
                                foreach (var dir in Directory.EnumerateDirectories(AppData.GetTempDirectory(), filePrefix + "*"))
                                {
                                    try { Directory.Delete(dir, true); } catch { /*no concern*/ }
                                }

                                //Embed into PDF file
                                {
                                    var options = taskObjects.Profile.TaskSaveEmails.PDFOptions;
                                    // Embedding runs only when at least one of the three options
                                    // is set; otherwise the exported PDF is the result.
                                    if (options.EmbedEmail || options.EmbedEmbeddedEmails || options.EmbedAttachments)
                                    {
                                        var foundError = false;
                                        try
                                        {
                                            PDFLibrary pdflib;
                                            // The PDF library DLL is chosen by the bitness of the
                                            // running process.
                                            if (Environment.Is64BitProcess)
                                                pdflib = new PDFLibrary("DebenuPDFLibrary64DLL1212.dll");  // 64 bit dll loading
                                            else
                                                pdflib = new PDFLibrary("DebenuPDFLibraryDLL1212.dll");  // 32 bit dll loading

                                            // UnlockKey must return 1 before the library is used.
                                            // Any other result shows a message and counts as an
                                            // embedding failure.
                                            if (pdflib.UnlockKey(Cryptography.DecryptFromByteArray(Cryptography.GetBytesFromHexString("<encrypted-license-key-hex>"), "DebenuPDFLibraryDLL1212.dll")) == 1)
                                            {
                                                // Files to embed are staged in TempSubDir, and the
                                                // exported PDF is loaded with an empty password.
                                                Directory.CreateDirectory(TempSubDir);
                                                pdflib.LoadFromFile(finalPathName, "");

                                                var names = new Dictionary<string, List<int>>();
                                                // Gives each embedded file a distinct name within
                                                // this PDF. The key is the upper-cased name with
                                                // invalid characters turned into '-', and each call
                                                // adds one entry to that key's list. The first use
                                                // keeps the name; later uses add " (n)" before the
                                                // extension. Example: Report.pdf and then report.PDF
                                                // become Report.pdf and report (1).PDF.
                                                string GetUniqueName(string fileName)
                                                {
                                                    string hashName = fileName.ToUpper();
                                                    foreach (var i in Path.GetInvalidFileNameChars())
                                                        hashName = hashName.Replace(i, '-');

                                                    if (!names.ContainsKey(hashName))
                                                        names.Add(hashName, new List<int>());
                                                    names[hashName].Add(1);

                                                    string result = names[hashName].Count == 1 ? fileName : string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(fileName), names[hashName].Count - 1, Path.GetExtension(fileName));
                                                    foreach (var i in Path.GetInvalidFileNameChars())
                                                        result = result.Replace(i, '-');
                                                    return result;
                                                }

                                                //Email and Embedded-/Attachments
                                                try
                                                {
                                                    // Redemption route, taken whenever EMailRDO exists;
                                                    // the Outlook route is the else branch below.
                                                    if (taskObjects.EMailRDO != null)
                                                    {
                                                        RDOAttachments attachments;

                                                        //Email
                                                        if (options.EmbedEmail)
                                                        {
                                                            var uniqueEmailName = GetUniqueName(GetEmailFileName(taskObjects.EMailRDO.Subject));
                                                            var filePathName = Path.Combine(TempSubDir, uniqueEmailName);
                                                            // The original message is saved as it is when it is
                                                            // not encrypted, or when the profile retains
                                                            // encryption for the embedded email.
                                                            if (!(taskObjects.OriginalEMailRDO is RDOEncryptedMessage) || options.EmailEncryption == PDFOptions.Encryptions.RetainEncryption)
                                                            {
                                                                taskObjects.OriginalEMailRDO.SaveAs(filePathName);
                                                            }
                                                            else
                                                            {
                                                                //email file won't be readable without a password
                                                                //but the original message can still be hidden neither inside the PDF attachment nor behind the Show all Attachments

                                                                //Decrypted email, no encryption
                                                                taskObjects.OriginalEMailRDO.SaveAs(filePathName, rdoSaveAsType.olMSGUnicode);
                                                                // For decryption, the original is written as a
                                                                // Unicode MSG and reopened from that file as an
                                                                // encrypted message. Its Body, HTMLBody and RTFBody
                                                                // are read before GetDecryptedMessage, and then the
                                                                // reopened item and its file are deleted.
                                                                var encryptedEmail = taskObjects.Session.GetMessageFromMsgFile(filePathName, false) as RDOEncryptedMessage;
                                                                var body = encryptedEmail.Body;
                                                                var htmlBody = encryptedEmail.HTMLBody;
                                                                var rtfBody = encryptedEmail.RTFBody;
                                                                var decryptedEmail = encryptedEmail.GetDecryptedMessage();
                                                                encryptedEmail.Delete();
                                                                try { File.Delete(filePathName); } catch { /*no concern*/ }
                                                                // If the decrypted message's bodies differ from
                                                                // those read from the encrypted one, they are copied
                                                                // over and saved. The decrypted message is then
                                                                // written to the same temp name and deleted.
                                                                if (decryptedEmail.Body != body || decryptedEmail.HTMLBody != htmlBody || decryptedEmail.RTFBody != rtfBody)
                                                                {
                                                                    decryptedEmail.Body = body;
                                                                    decryptedEmail.HTMLBody = htmlBody;
                                                                    decryptedEmail.RTFBody = rtfBody;
                                                                    decryptedEmail.Save();
                                                                }
                                                                decryptedEmail.SaveAs(filePathName, rdoSaveAsType.olMSGUnicode);
                                                                decryptedEmail.Delete();
                                                            }
                                                            // Every embed is followed by SaveToFile on the final
                                                            // PDF, so the file on disk already holds all files
                                                            // embedded so far if a later step fails.
                                                            pdflib.EmbedFile(uniqueEmailName, filePathName, MimeMapping.GetMimeMapping("x.msg"));
                                                            pdflib.SaveToFile(finalPathName);

                                                            try
                                                            {
                                                                if (File.Exists(filePathName))
                                                                    File.Delete(filePathName);
                                                            }
                                                            catch { }
                                                        }
                                                        //Embedded and Attachments
                                                        if (options.EmbedEmbeddedEmails || options.EmbedAttachments)
                                                        {
                                                            // Attachments normally come from EMailRDO. For an
                                                            // encrypted original they come from its decrypted
                                                            // message instead, and a null decrypted message or
                                                            // collection skips the loop.
                                                            attachments = taskObjects.EMailRDO.Attachments;
                                                            if (attachments != null)
                                                            {
                                                                if (taskObjects.OriginalEMailRDO is RDOEncryptedMessage)
                                                                {
                                                                    attachments = (taskObjects.OriginalEMailRDO as RDOEncryptedMessage).GetDecryptedMessage()?.Attachments;
                                                                }

                                                                if (attachments != null)
                                                                {
                                                                    // The attachment collection is walked with indices
                                                                    // from 1 to Count.
                                                                    for (var j = 1; j <= attachments.Count; j++)
                                                                    {
                                                                        var attachment = attachments[j];
                                                                        if (attachment != null)
                                                                        {
                                                                            // Embedded messages are handled here only with
                                                                            // EmbedEmbeddedEmails. Any other attachment,
                                                                            // including an embedded item when that option is
                                                                            // off, goes to the next branch when EmbedAttachments
                                                                            // is set and the attachment is not hidden.
                                                                            if (options.EmbedEmbeddedEmails && attachment.Type == rdoAttachmentType.olEmbeddedItem)
                                                                            {
                                                                                var embeddedEmail = attachment.EmbeddedMsg;
                                                                                // With WithoutEncryption, an encrypted embedded
                                                                                // message is replaced by its decrypted form, with
                                                                                // the bodies copied back as for the main email. A
                                                                                // null result marks the run as failed.
                                                                                if (embeddedEmail is RDOEncryptedMessage && options.EmbeddedEmailEncryption == PDFOptions.Encryptions.WithoutEncryption)
                                                                                {
                                                                                    //email file won't be readable without a password
                                                                                    //but the original message can still be hidden neither inside the PDF attachment nor behind the Show all Attachments

                                                                                    //Decrypted email, no encryption
                                                                                    var encryptedEmbeddedEmail = embeddedEmail as RDOEncryptedMessage;
                                                                                    embeddedEmail = encryptedEmbeddedEmail.GetDecryptedMessage();
                                                                                    var body = encryptedEmbeddedEmail.Body;
                                                                                    var htmlBody = encryptedEmbeddedEmail.HTMLBody;
                                                                                    var rtfBody = encryptedEmbeddedEmail.RTFBody;
                                                                                    if (embeddedEmail.Body != body || embeddedEmail.HTMLBody != htmlBody || embeddedEmail.RTFBody != rtfBody)
                                                                                    {
                                                                                        embeddedEmail.Body = body;
                                                                                        embeddedEmail.HTMLBody = htmlBody;
                                                                                        embeddedEmail.RTFBody = rtfBody;
                                                                                        embeddedEmail.Save();
                                                                                    }

                                                                                    foundError |= embeddedEmail == null;
                                                                                }

                                                                                if (embeddedEmail != null)
                                                                                {
                                                                                    // An embedded message is stored under its attachment
                                                                                    // file name, made unique, and embedded with the MIME
                                                                                    // type of a .msg file.
                                                                                    var uniqueEmbeddedEmailName = GetUniqueName(attachment.FileName);
                                                                                    var filePathName = Path.Combine(TempSubDir, uniqueEmbeddedEmailName);
                                                                                    embeddedEmail.SaveAs(filePathName);
                                                                                    pdflib.EmbedFile(uniqueEmbeddedEmailName, filePathName, MimeMapping.GetMimeMapping("x.msg"));
                                                                                    pdflib.SaveToFile(finalPathName);

                                                                                    try
                                                                                    {
                                                                                        if (File.Exists(filePathName))
                                                                                            File.Delete(filePathName);
                                                                                    }
                                                                                    catch { }
                                                                                }
                                                                            }
                                                                            else if (options.EmbedAttachments && !attachment.Hidden)
                                                                            {
                                                                                var uniqueAttachmentName = GetUniqueName(attachment.FileName);
                                                                                var filePathName = Path.Combine(TempSubDir, uniqueAttachmentName);
                                                                                attachment.SaveAsFile(filePathName);
                                                                                // Other attachments get the MIME type derived from
                                                                                // the extension of their own unique name.
                                                                                pdflib.EmbedFile(uniqueAttachmentName, filePathName, MimeMapping.GetMimeMapping(uniqueAttachmentName));
                                                                                pdflib.SaveToFile(finalPathName);

                                                                                try
                                                                                {
                                                                                    if (File.Exists(filePathName))
                                                                                        File.Delete(filePathName);
                                                                                }
                                                                                catch { }
                                                                            }
                                                                        }
                                                                    }

                                                                }
                                                            }
                                                        }
                                                    }
                                                    else if (taskObjects.EMail != null)
                                                    {
                                                        //Email
                                                        if (options.EmbedEmail)
                                                        {
                                                            // Outlook route: the email is saved with Outlook's
                                                            // default SaveAs type, under a name built from its
                                                            // subject.
                                                            var uniqueEmailName = GetUniqueName(GetEmailFileName(taskObjects.EMail.Subject));
                                                            var filePathName = Path.Combine(TempSubDir, uniqueEmailName);
                                                            taskObjects.EMail.SaveAs(filePathName);
                                                            pdflib.EmbedFile(uniqueEmailName, filePathName, MimeMapping.GetMimeMapping("x.msg"));
                                                            pdflib.SaveToFile(finalPathName);

                                                            try
                                                            {
                                                                if (File.Exists(filePathName))
                                                                    File.Delete(filePathName);
                                                            }
                                                            catch { }
                                                        }
                                                        //Embedded and Attachments
                                                        if (options.EmbedEmbeddedEmails || options.EmbedAttachments)
                                                        {
                                                            var attachments = taskObjects.EMail.Attachments;
                                                            if (attachments != null)
                                                            {
                                                                for (var j = 1; j <= attachments.Count; j++)
                                                                {
                                                                    Attachment attachment = attachments[j];
                                                                    if (attachment != null)
                                                                    {
                                                                        if (options.EmbedEmbeddedEmails && attachment.Type == OlAttachmentType.olEmbeddeditem)
                                                                        {
                                                                            // An embedded item is written to a fixed temp name
                                                                            // inside TempSubDir and reopened with
                                                                            // CreateItemFromTemplate. If that gives no MailItem,
                                                                            // the run counts as failed; otherwise the reopened
                                                                            // item is saved under the unique attachment name and
                                                                            // embedded.
                                                                            var filePathName = Path.Combine(TempSubDir, "IXDEVOProcessor_Temp.msg");

                                                                            attachment.SaveAsFile(filePathName);
                                                                            var embeddedEmail = taskObjects.OutlookApplication.CreateItemFromTemplate(filePathName) as MailItem;
                                                                            if (embeddedEmail != null)
                                                                            {
                                                                                var uniqueEmbeddedEmailName = GetUniqueName(attachment.FileName);
                                                                                filePathName = Path.Combine(TempSubDir, uniqueEmbeddedEmailName);
                                                                                embeddedEmail.SaveAs(filePathName);
                                                                                pdflib.EmbedFile(uniqueEmbeddedEmailName, filePathName, MimeMapping.GetMimeMapping("x.msg"));
                                                                                pdflib.SaveToFile(finalPathName);

                                                                                try
                                                                                {
                                                                                    if (File.Exists(filePathName))
                                                                                        File.Delete(filePathName);
                                                                                }
                                                                                catch { }
                                                                            }
                                                                            else
                                                                            {
                                                                                foundError = true;
                                                                            }
                                                                        }
                                                                        else if (options.EmbedAttachments && attachment.Type == OlAttachmentType.olByValue)
                                                                        {
                                                                            int contentLength = attachment.Size;
                                                                            if (contentLength == 0)
                                                                            {
                                                                                try
                                                                                {
                                                                                    dynamic attachContentObject = attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x37010102");
                                                                                    if (attachContentObject != null)
                                                                                    {
                                                                                        contentLength = attachContentObject.Length;
                                                                                    }
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                    ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                                                                                }
                                                                            }

                                                                            if (contentLength > 0)
                                                                            {
                                                                                string contentIdText = null;
                                                                                try
                                                                                {
                                                                                    // An attachment whose content id appears as cid:<id>
                                                                                    // in the HTML body is skipped, because it is shown
                                                                                    // inside the body. Attachments with no id, a blank
                                                                                    // id, or an id the body does not reference are
                                                                                    // embedded. A failed read of the id leaves it null.
                                                                                    dynamic contentId = attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001E");
                                                                                    contentIdText = contentId?.ToString();
                                                                                }
                                                                                catch { }

                                                                                if (string.IsNullOrWhiteSpace(contentIdText) || !taskObjects.EMail.HTMLBody.Contains("cid:" + contentIdText))
                                                                                {
                                                                                    var uniqueAttachmentName = GetUniqueName(attachment.FileName);
                                                                                    // This branch stages the file in the app temp path
                                                                                    // under its unique name, not in TempSubDir.
                                                                                    var temppath = AppData.GetTempPath(uniqueAttachmentName);
                                                                                    attachment.SaveAsFile(temppath);
                                                                                    pdflib.EmbedFile(uniqueAttachmentName, temppath, MimeMapping.GetMimeMapping(uniqueAttachmentName));
                                                                                    pdflib.SaveToFile(finalPathName);

                                                                                    try
                                                                                    {
                                                                                        if (File.Exists(temppath))
                                                                                            File.Delete(temppath);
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
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Any failure while embedding keeps its message and
                                                    // marks the run failed.
                                                    taskData.ErrorMessage = ex.Message;
                                                    ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                                                    foundError = true;
                                                }
                                            }
                                            else
                                            {
                                                MessageBox.Show(SharedGlobalStrings.ProblemBeimInitialisierenenDerPpfDLL);
                                                foundError = true;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            taskData.ErrorMessage = ex.Message;
                                            ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                                            MessageBox.Show(SharedGlobalStrings.FehlerBeimLadenDerPpfDLL);
                                            foundError = true;
                                        }

                                        // On any embedding failure the whole PDF is deleted and
                                        // finalPathName becomes empty. FullPath then ends up
                                        // empty, SaveFile's existence check fails, and SaveFile
                                        // makes another attempt.
                                        if (foundError)
                                        {
                                            try
                                            {
                                                if (File.Exists(finalPathName))
                                                    File.Delete(finalPathName);
                                            }
                                            catch { }
                                            finalPathName = "";
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                taskData.ErrorMessage = ex.Message;
                                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        taskData.ErrorMessage = ex.Message;
                        ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                    }

                    // FullPath is set to the PDF path, or to the empty string after an embedding
                    // failure, and is stamped with the received date.
                    taskData.FullPath = finalPathName;
                    FileHelper.SetFileDate(taskData.FullPath, taskObjects.EmailInfo.ReceivedDate);
                }
            }
            catch (Exception e)
            {
                // Errors from any branch end here. The status stays as the code that ran last set
                // it.
                taskData.ErrorMessage = e.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(e, ""));
            }
        }

        /// <summary>
        /// Fixed subfolder of the app temp directory used to stage files embedded into PDFs. The
        /// getter only builds the path; the PDF branch creates the folder before use.
        /// </summary>
        internal static string TempSubDir
        {
            get
            {
                return Path.Combine(AppData.GetTempDirectory(), "-IXDEVO-");
            }
        }

        /// <summary>
        /// Builds the file name of an embedded email from its subject. A blank subject gives the
        /// shared word plus .msg. Invalid file-name characters become '-' and trailing characters
        /// that are not letters or digits are dropped: "Re: Invoice?" becomes "Re- Invoice-", then
        /// "Re- Invoice.msg". A subject made only of punctuation ends as ".msg".
        /// </summary>
        private static string GetEmailFileName(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
                return SharedGlobalStrings.Nachricht + ".msg";

            var final = "";
            subject = subject.Trim();
            // Subjects longer than 125 characters (121 plus four) are cut to 121. They are then
            // marked with "... ", or " ... " when the cut ends on whitespace that the trim below
            // removes.
            if (subject.Length > 121 + "... ".Length)
            {
                subject = subject.Substring(0, 121);
                final = char.IsWhiteSpace(subject.Last()) ? " ... " : "... ";
                subject = subject.Trim();
            }
            foreach (var el in Path.GetInvalidFileNameChars())
                subject = subject.Replace(el, '-');

            while (subject.Length > 0 && !char.IsLetterOrDigit(subject.Last())) //without while Outlook throws an error
                subject = subject.Substring(0, subject.Length - 1);

            return subject + final + ".msg";
        }

        /// <summary>
        /// Writes the email in one concrete format to a temp file, then moves it to
        /// taskData.FullPath with the received date and sets Success. Any exception leaves the
        /// status unchanged and records the message. There are three cases: an encrypted original
        /// saved as MSG or EML, any other email with a Redemption original, and Outlook-only items.
        /// Both temp paths are deleted at the end if a file is still there.
        /// </summary>
        private static void SaveEmailAsFileType(TaskObjects taskObjects, IGetTaskDataFullname taskData, TaskSaveEmails.FileTypes fileType)
        {
            var tempPath = AppData.GetTempFileName() + ".msg";
            var temp2Path = AppData.GetTempFileName() + ".msg";
            try
            {
                if (taskObjects.OriginalEMailRDO is RDOEncryptedMessage && (fileType == TaskSaveEmails.FileTypes.olMSG || fileType == TaskSaveEmails.FileTypes.olMSGEncryptionRetained || fileType == TaskSaveEmails.FileTypes.olMSGUnicode || fileType == TaskSaveEmails.FileTypes.olMSGUnicodeEncryptionRetained || fileType == TaskSaveEmails.FileTypes.olRFC822 || fileType == TaskSaveEmails.FileTypes.olRFC822EncryptionRetained))
                {
                    // The EncryptionRetained variants save the encrypted original directly, as
                    // MSG, Unicode MSG or EML.
                    if (fileType == TaskSaveEmails.FileTypes.olMSGEncryptionRetained)//.msg, encryption retained
                    {
                        taskObjects.OriginalEMailRDO.SaveAs(tempPath, rdoSaveAsType.olMSG);
                    }
                    else if (fileType == TaskSaveEmails.FileTypes.olMSGUnicodeEncryptionRetained)//.msg, encryption retained
                    {
                        taskObjects.OriginalEMailRDO.SaveAs(tempPath, rdoSaveAsType.olMSGUnicode);
                    }
                    else if (fileType == TaskSaveEmails.FileTypes.olRFC822EncryptionRetained)//.eml
                    {
                        tempPath = AppData.GetTempFileName() + ".eml";
                        taskObjects.OriginalEMailRDO.SaveAs(tempPath, rdoSaveAsType.olRFC822);
                    }
                    else
                    {
                        //Decrypted email, no encryption
                        taskObjects.OriginalEMailRDO.SaveAs(tempPath, rdoSaveAsType.olMSGUnicode);
                        var encryptedEmail = taskObjects.Session.GetMessageFromMsgFile(tempPath, false) as RDOEncryptedMessage;
                        var decryptedEmail = encryptedEmail.GetDecryptedMessage();
                        encryptedEmail.Delete();
                        try { File.Delete(tempPath); } catch { /*no concern*/ }

                        // The decrypted message is saved as EML, or for MSG kinds with fileType
                        // cast to rdoSaveAsType, so the two enums must share numbers.
                        if (fileType == TaskSaveEmails.FileTypes.olRFC822)//.eml
                        {
                            tempPath = AppData.GetTempFileName() + ".eml";
                            decryptedEmail.SaveAs(tempPath, rdoSaveAsType.olRFC822);
                        }
                        else
                        {
                            tempPath = AppData.GetTempFileName() + ".msg";
                            decryptedEmail.SaveAs(tempPath, (Redemption.rdoSaveAsType)fileType);
                        }
                        decryptedEmail.Delete();
                    }
                }
                else if (taskObjects.OriginalEMailRDO != null)
                {
                    if (fileType == TaskSaveEmails.FileTypes.olHTML || fileType == TaskSaveEmails.FileTypes.olMHTML)
                    {
                        // HTML and MHTML are written next to the target, named after it with a
                        // .tmp extension, instead of in the temp folder.
                        tempPath = IOPath.Combine(IOPath.GetDirectoryName(taskData.FullPath), IOPath.GetFileNameWithoutExtension(taskData.FullPath) + ".tmp");
                        // With EmbedImagesInHTMLFiles, the current EMailRDO is copied to a Unicode
                        // MSG and reopened from that file. It is saved with olHTMLEmbeddedImages
                        // for HTML, or with the cast MHTML type, and the copy is deleted
                        // afterwards.
                        if (Options.Instance.Processing.EmbedImagesInHTMLFiles)
                        {
                            temp2Path = AppData.GetTempFileName() + ".msg";
                            taskObjects.EMailRDO.SaveAs(temp2Path, rdoSaveAsType.olMSGUnicode);
                            var decryptedEmail = taskObjects.Session.GetMessageFromMsgFile(temp2Path);
                            if (fileType == TaskSaveEmails.FileTypes.olHTML)
                            {
                                decryptedEmail.SaveAs(tempPath, rdoSaveAsType.olHTMLEmbeddedImages);
                            }
                            else
                            {
                                decryptedEmail.SaveAs(tempPath, (rdoSaveAsType)fileType);
                            }
                            decryptedEmail.Delete();

                            try { File.Delete(temp2Path); } catch { /*no concern also in older versions*/ }
                        }
                        else
                        {
                            // Otherwise the original is written to the .tmp path as Unicode MSG
                            // and opened in Outlook with CreateItemFromTemplate. A property is set
                            // to 0 where possible, and Outlook's SaveAs writes the cast format
                            // over the same .tmp path before the item is deleted.
                            taskObjects.OriginalEMailRDO.SaveAs(tempPath, rdoSaveAsType.olMSGUnicode);
                            dynamic OlMsg = taskObjects.OutlookApplication.CreateItemFromTemplate(tempPath);
                            try
                            {
                                OlMsg.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003", 0);
                            }
                            catch
                            {
                            }
                            OlMsg.SaveAs(tempPath, (OlSaveAsType)fileType);
                            OlMsg.Delete();
                        }
                    }
                    else if (fileType == TaskSaveEmails.FileTypes.olRFC822 || fileType == TaskSaveEmails.FileTypes.olRFC822EncryptionRetained)
                    {
                        // EML of an unencrypted message comes from the original, under a fresh
                        // .eml temp name.
                        tempPath = AppData.GetTempFileName() + ".eml";
                        taskObjects.OriginalEMailRDO.SaveAs(tempPath, rdoSaveAsType.olRFC822);
                    }
                    else if (fileType == TaskSaveEmails.FileTypes.olMSGEncryptionRetained)
                    {
                        taskObjects.OriginalEMailRDO.SaveAs(tempPath, rdoSaveAsType.olMSG);
                    }
                    else if (fileType == TaskSaveEmails.FileTypes.olMSGUnicodeEncryptionRetained)
                    {
                        taskObjects.OriginalEMailRDO.SaveAs(tempPath, rdoSaveAsType.olMSGUnicode);
                    }
                    else
                    {
                        // All remaining formats are saved from EMailRDO, with fileType cast to
                        // rdoSaveAsType.
                        taskObjects.EMailRDO.SaveAs(tempPath, (rdoSaveAsType)fileType);
                    }
                }
                else
                {
                    // Outlook-only items: the EncryptionRetained MSG variants are saved exactly
                    // like their plain counterparts.
                    if (fileType == TaskSaveEmails.FileTypes.olMSG || fileType == TaskSaveEmails.FileTypes.olMSGEncryptionRetained)
                    {
                        taskObjects.EMail.SaveAs(tempPath, OlSaveAsType.olMSG);
                    }
                    else if (fileType == TaskSaveEmails.FileTypes.olMSGUnicode || fileType == TaskSaveEmails.FileTypes.olMSGUnicodeEncryptionRetained)
                    {
                        taskObjects.EMail.SaveAs(tempPath, OlSaveAsType.olMSGUnicode);
                    }
                    else
                    {
                        if (fileType == TaskSaveEmails.FileTypes.olRFC822 || fileType == TaskSaveEmails.FileTypes.olRFC822EncryptionRetained)
                        {
                            // EML goes through Redemption: the item is written as Unicode MSG,
                            // reopened through the session, saved as RFC822, and the copy is
                            // deleted.
                            temp2Path = AppData.GetTempFileName() + ".msg";
                            taskObjects.EMail.SaveAs(temp2Path, OlSaveAsType.olMSGUnicode);
                            var rdoMessage = taskObjects.Session.GetMessageFromMsgFile(temp2Path);
                            tempPath = AppData.GetTempFileName() + ".eml";
                            rdoMessage.SaveAs(tempPath, Redemption.rdoSaveAsType.olRFC822);
                            rdoMessage.Delete();
                            try { File.Delete(temp2Path); } catch { /*no concern also in older versions*/ }
                        }
                        else if (fileType == TaskSaveEmails.FileTypes.olHTML && Options.Instance.Processing.EmbedImagesInHTMLFiles)
                        {
                            // HTML with embedded images is also produced through a Redemption
                            // copy, written as .tmp next to the target.
                            temp2Path = AppData.GetTempFileName() + ".msg";
                            taskObjects.EMail.SaveAs(temp2Path, OlSaveAsType.olMSGUnicode);
                            tempPath = IOPath.Combine(IOPath.GetDirectoryName(taskData.FullPath), IOPath.GetFileNameWithoutExtension(taskData.FullPath) + ".tmp");
                            var decryptedEmail = taskObjects.Session.GetMessageFromMsgFile(temp2Path);
                            decryptedEmail.SaveAs(tempPath, Redemption.rdoSaveAsType.olHTMLEmbeddedImages);
                            decryptedEmail.Delete();

                            try { File.Delete(temp2Path); } catch { /*no concern also in older versions*/ }
                        }
                        else
                        {
                            // All other formats: the item is copied to a Unicode MSG and reopened
                            // through Outlook. The copy is then deleted and a new path chosen:
                            // .tmp next to the target for HTML and MHTML, otherwise a fresh temp
                            // name.
                            taskObjects.EMail.SaveAs(tempPath, OlSaveAsType.olMSGUnicode);
                            dynamic OlMsg = taskObjects.OutlookApplication.CreateItemFromTemplate(tempPath);
                            try { File.Delete(tempPath); } catch { } // delete because we may be using tempPath again
                            if (fileType == TaskSaveEmails.FileTypes.olHTML || fileType == TaskSaveEmails.FileTypes.olMHTML)
                                tempPath = IOPath.Combine(IOPath.GetDirectoryName(taskData.FullPath), IOPath.GetFileNameWithoutExtension(taskData.FullPath) + ".tmp");
                            else
                                tempPath = AppData.GetTempFileName();
                            try
                            {
                                OlMsg.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003", 0);
                            }
                            catch
                            {
                            }
                            OlMsg.SaveAs(tempPath, (OlSaveAsType)fileType);
                            OlMsg.Delete();
                        }
                    }
                }

                // MoveTempFile places the result at FullPath with the received date. Success is
                // set only when this step and every earlier one returned without throwing.
                FileHelper.MoveTempFile(tempPath, taskData.FullPath, taskObjects.EmailInfo.ReceivedDate);
                taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
            }
            catch (Exception e)
            {
                taskData.ErrorMessage = e.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(e, ""));
            }

            // Temp files left behind by a failed step, or not taken by the move, are deleted
            // quietly.
            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                    // ok
                }
            }

            if (File.Exists(temp2Path))
            {
                try
                {
                    File.Delete(temp2Path);
                }
                catch
                {
                    // ok
                }
            }
        }

        /// <summary>
        /// removes the signature of a mail body
        /// </summary>
        /// <param name="htmlBODY"></param>
        /// <returns></returns>
        private static string GetWithoutSignature(string htmlBODY)
        {
            // Removes signature paragraphs from an HTML body. For each occurrence of the
            // mso-bookmark:_MailAutoSig style, it cuts from the nearest "<p class=" before it
            // through the first "</p>" after it. After a removal the search starts again from
            // index 0; when either end is missing, it continues past the current match. A match at
            // index 0 ends the loop.
            string pattern = "<p class=";
            string bookmarkAutoSig = "style='mso-bookmark:_MailAutoSig'";
            string pEND = "</p>";
            int bookmarkIndex = htmlBODY.IndexOf(bookmarkAutoSig, 0);
            while (bookmarkIndex > 0)
            {
                int signatureIndex = 0;
                // Walks back from the bookmark, comparing a window of pattern.Length characters at
                // each position; index 0 itself is not examined.
                for (int i = bookmarkIndex; i > 0; i--)
                {
                    if (htmlBODY.Substring(i, pattern.Length) == pattern) // start of signature
                    {
                        signatureIndex = i;
                        break;
                    }
                }
                var escapeIndex = htmlBODY.IndexOf(pEND, bookmarkIndex);
                if (signatureIndex > 0 && escapeIndex > 0)
                {
                    // Example: in <div><p class=S><span
                    // style='mso-bookmark:_MailAutoSig'>Hi</span></p></div> the paragraph starts
                    // at index 5, and the removal leaves <div></div>. Each match removes one
                    // paragraph only, so a signature spread over several paragraphs needs the
                    // bookmark in each.
                    htmlBODY = htmlBODY.Remove(signatureIndex, escapeIndex - signatureIndex + pEND.Length);
                    bookmarkIndex = htmlBODY.IndexOf(bookmarkAutoSig, 0); // find next signature after this one
                }
                else
                {
                    bookmarkIndex = htmlBODY.IndexOf(bookmarkAutoSig, bookmarkIndex + bookmarkAutoSig.Length);
                }
            }
            return htmlBODY;
        }

        #endregion internal
    }
}
