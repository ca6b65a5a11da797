/*
 * Saves the attachments of one processed mail for every profile whose save-attachments task is
 * active, with parallel loops for Outlook object-model sets and Redemption sets. ProcessItem first
 * reads the bytes that content placeholders need, once per set, and registers the mail info. It
 * then runs each attachment through the nested ProcessAttachmentForProfiles, which checks creation
 * time, folder, embedded handling, catch-up settings, filter and read errors before every storage
 * manager saves it. ZIP archives can be stored whole, pseudo-saved only to resolve a name, or
 * unpacked entry by entry. One shared TaskObjects instance carries the current mail, attachment,
 * profile, storage manager and zip entry into FileWriter and AfterTaskFinished, so those fields
 * must be set before each ProcessAttachment call.
 */
using CysaVik;
using Ionic.Zip;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Windows.Forms;
using static CysaVik.Profile;
using CysaVik.Classes;
using System.Drawing;
using System.Threading;
using System.IO;
using IXDEVOProcessor.Interfaces;




namespace IXDEVOProcessor.Classes
{
    /// <summary>
    /// Save-attachments step of the task pipeline; all state it reads and writes goes through the
    /// inherited _processData and the TaskObjects passed in by the caller.
    /// </summary>
    class TaskSaveAttachments : Task
    {
        #region Constructors.

        /// <summary>
        /// The ProcessData handed to the base Task is the processing state referenced below as
        /// _processData.
        /// </summary>
        public TaskSaveAttachments(ProcessData processData) : base(processData) { }

        #endregion



        #region Privates

        /// <summary>
        /// Handles one mail item; either set collection may be null and is then skipped. Any
        /// exception is logged and swallowed here, so a failure ends work on the remaining
        /// attachments of this item without reaching the caller.
        /// </summary>
        public void ProcessItem(TaskObjects taskObjects, DateTime detectedDate, EmailAttachmentSetsO emailAttachmentSetsO,
            EmailAttachmentSetsRDO emailAttachmentSetsRDO)
        {
            try
            {
                // The `as` yields null when the Outlook collection is null or does not implement
                // the interface, and the RDO collection is then used instead; it is only queried
                // when a storage manager saves all attachments.
                IGetCommonFolderPath iGetCommonFolderPath = emailAttachmentSetsO as IGetCommonFolderPath ?? emailAttachmentSetsRDO;

                taskObjects.TaskType = CysaVik.Task.Types.SaveAttachment;

                // Both values are reassigned for each set before that set's attachments are
                // processed, and the local function reads their current values through its
                // closure.
                bool couldReadAttachmentContentForPlaceholders = true;
                string errorMessageReadingAttachmentContent = "";


                if (emailAttachmentSetsO != null)
                {
                    foreach (EmailAttachmentSetO set in emailAttachmentSetsO.Items)
                    {
                        // The read also clears AttachmentContentByName, so the dictionary only
                        // ever holds content from the current set when its attachments are saved.
                        couldReadAttachmentContentForPlaceholders = TryGetAttachmentContentForPlaceholders(set, taskObjects, out bool needsCollecting, out errorMessageReadingAttachmentContent);
                        // needsCollecting is true whenever a read was attempted, that is when at
                        // least one profile has active extraction rules, even if the read failed.
                        if (needsCollecting)
                            OutlookHelper.Collect();


                        // The filter and FileWriter read EmailInfo from taskObjects, so it must be
                        // in place before any attachment of this set is processed.
                        taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(set.Email, set.Attachments, _processData.EmailInfo.OriginalEmailFolderPath, -1));

                        foreach (Microsoft.Office.Interop.Outlook.Attachment attachment in set.Attachments)
                        {

                            // Mail and attachment are stored per attachment because the filter,
                            // MailWrapper and FileWriter take them from taskObjects rather than
                            // from parameters.
                            taskObjects.EMail = set.Email;
                            taskObjects.Attachment = attachment;

                            // The Outlook path passes null for the Redemption attachment; the ZIP
                            // checks below decide the attachment type by which of the two is
                            // non-null.
                            ProcessAttachmentForProfiles(attachment, null, attachment.FileName, set.EmailIsEmbedded);
                        }
                    }
                }



                if (emailAttachmentSetsRDO != null)
                {
                    foreach (EmailAttachmentSetRDO set in emailAttachmentSetsRDO.Items)
                    {
                        couldReadAttachmentContentForPlaceholders = TryGetAttachmentContentForPlaceholders(set, taskObjects, out bool needsCollecting, out errorMessageReadingAttachmentContent);
                        if (needsCollecting)
                            OutlookHelper.Collect();


                        taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(set.Email, set.Attachments, _processData.EmailInfo.OriginalEmailFolderPath, -1));

                        foreach (Redemption.RDOAttachment attachment in set.Attachments)
                        {

                            // The Redemption path also records the original mail alongside the
                            // possibly embedded one.
                            taskObjects.OriginalEMailRDO = set.OriginalEmail;
                            taskObjects.EMailRDO = set.Email;
                            taskObjects.AttachmentRDO = attachment;

                            // Mirrors the Outlook call with the attachment arguments swapped.
                            ProcessAttachmentForProfiles(null, attachment, attachment.FileName, set.EmailIsEmbedded);
                        }
                    }
                }


                // Runs one attachment through every profile with an active save task. On return
                // the attachment and mail references in taskObjects are cleared, while profile,
                // storage manager and zip fields keep their last values.
                void ProcessAttachmentForProfiles(Microsoft.Office.Interop.Outlook.Attachment attachmentO, Redemption.RDOAttachment attachmentRDO,
                    string attachmentFileName, bool emailIsEmbedded)
                {
                    foreach (Profile profile in _processData.Profiles.Where(p => p.TaskSaveAttachments.Active))
                    {
                        taskObjects.Profile = profile;

                        // Reset per profile so an error from one profile cannot be recorded
                        // against the next.
                        bool storeBecauseOfMissingCommonFoldersPath = false;
                        string storingFailureReason = "";



                        // Regular processing skips profiles created after the mail was detected,
                        // for example a profile created at 10:05 for a mail detected at 10:00;
                        // other process types do not apply this check.
                        if (_processData.ProcessType == ProcessedItem.ItemProcessType.Regular && profile.CreationTime > detectedDate)
                            continue;


                        // Only profiles that watch the current mail folder act on it; paths are
                        // compared case-insensitively under the current culture.
                        if (_processData.ProfilePaths[profile.Id].Any(f => f.Equals(taskObjects.EmailFolderPath, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            // Embedded mails are skipped when the profile handles them as Ignore
                            // or TreatAsAttachment; non-embedded mails and other handlings
                            // continue.
                            if (!((profile.EmbeddedMessageHandling == Profile.EmbeddedMessageHandlings.Ignore || profile.EmbeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsAttachment) && emailIsEmbedded))
                            {
                                // On subsequent runs the last recorded result of this profile
                                // decides whether the mail is skipped.
                                if (_processData.ProcessType == ProcessedItem.ItemProcessType.Subsequent)
                                {
                                    // LastOrDefault picks the most recent processed item for this
                                    // profile; with none, nothing is skipped.
                                    ProcessedItem processedItem = _processData.EmailInfo.ProcessedItems.Where(p => p.ProfileId == profile.Id).LastOrDefault();
                                    if (processedItem != null)//es gibt für dieses Profil schon Dateien in der Liste.
                                    {
                                        TaskDataSaveAttachments taskDataSaveAttachments = processedItem.DataListSaveAttachments.LastOrDefault();
                                        if (taskDataSaveAttachments != null)//es gibt vorhandende Task Daten
                                        {
                                            // A previous Success is skipped only with
                                            // IgnorePreviouslySuccessfullyProcessedItems, a
                                            // previous Error only with
                                            // IgnoreItemsWithPreviousErrors; any other status is
                                            // processed again. No record is written for the skip,
                                            // only EmailWasIgnored is set.
                                            if ((_processData.CatchUpInfo.IgnorePreviouslySuccessfullyProcessedItems && taskDataSaveAttachments.ProcessStatus == TaskData.TaskProcessStatus.Success) ||
                                                (_processData.CatchUpInfo.IgnoreItemsWithPreviousErrors && taskDataSaveAttachments.ProcessStatus == TaskData.TaskProcessStatus.Error))
                                            {
                                                _processData.EmailWasIgnored = true;
                                                continue;

                                            }
                                        }
                                    }
                                }



                                // A mail rejected by the profile filter is still recorded, with
                                // status NoMatch, so it shows up as skipped.
                                if (!taskObjects.Profile.Filter.IsValidMail(taskObjects.EmailInfo))
                                {
                                    TaskDataSaveAttachments taskDataIgnored = new TaskDataSaveAttachments()
                                    {
                                        OriginalAttachmentName = attachmentFileName,
                                        EmailIsEmbedded = emailIsEmbedded,
                                        ProcessStatus = TaskData.TaskProcessStatus.NoMatch
                                    };
                                    // Recorded directly, without FileWriter, since nothing is
                                    // saved.
                                    _processData.AfterTaskFinished(taskObjects, taskDataIgnored);
                                    continue;
                                }



                                // Failed content reads only block profiles that need extraction;
                                // profiles without active extraction rules still save the
                                // attachment normally. The error text appends the exception
                                // message from the read.
                                if (profile.TaskSaveAttachments.StorageManager.GetHasActiveExtractionRules() && !couldReadAttachmentContentForPlaceholders)
                                {
                                    TaskDataSaveAttachments taskDataErrorContent = new TaskDataSaveAttachments()
                                    {
                                        OriginalAttachmentName = attachmentFileName,
                                        EmailIsEmbedded = emailIsEmbedded,
                                        ProcessStatus = TaskData.TaskProcessStatus.Error,
                                        ErrorMessage = ProcessorGlobalStrings.DateiinhaltKonnteNichtGelesenWerden + ": " + errorMessageReadingAttachmentContent
                                    };
                                    _processData.AfterTaskFinished(taskObjects, taskDataErrorContent);
                                    continue;
                                }



                                // The stop-at folder name tells MailWrapper how far up the folder
                                // tree to read the mail's path for this profile.
                                string parentFolderNameToStopAt = profile.TaskSaveAttachments.StorageManager.ParentFolderNameToStopAt;
                                MailWrapper mailWrapper = new MailWrapper(taskObjects, parentFolderNameToStopAt, true);
                                // The profile's configured storage manager expands into the list
                                // of managers to apply for this particular mail, and each one
                                // saves the attachment separately.
                                List<StorageManager> storageManagers = profile.TaskSaveAttachments.StorageManager.GetStorageManagers(mailWrapper);



                                foreach (StorageManager storageManager in storageManagers)
                                {
                                    // ZIP state is reset per manager so the entry or archive name
                                    // from a previous manager cannot leak into a plain save.
                                    taskObjects.StorageManager = storageManager;
                                    taskObjects.ZipEntry = null;
                                    taskObjects.ZipArchiveName = null;


                                    // Managers that save all attachments need a common folder
                                    // path, resolved from the profile, the mail info and the read
                                    // attachment content. A non-empty failure reason stops all
                                    // remaining managers for this profile.
                                    if (storageManager.SaveAllAttachments)
                                    {
                                        //in den Taskobjecten den CommonPath abfragen und gegebenenfalls die Speicherung abbrechen
                                        taskObjects.CommonFolderPath = iGetCommonFolderPath.GetCommonFolderPath(profile, storageManager, _processData.EmailInfo, taskObjects.AttachmentContentByName, out storingFailureReason);

                                        if (!string.IsNullOrEmpty(storingFailureReason))
                                        {
                                            storeBecauseOfMissingCommonFoldersPath = true;
                                            // Leaves the manager loop; the error record is written
                                            // after the loop.
                                            break;
                                        }

                                    }
                                    else
                                        taskObjects.CommonFolderPath = "";

                                    //ZIP ?
                                    if ((attachmentO != null && profile.TaskSaveAttachments.ZipManager.GetIsValidArchive(attachmentO))
                                        || (attachmentRDO != null && profile.TaskSaveAttachments.ZipManager.GetIsValidArchive(attachmentRDO))
                                        )
                                    {
                                        // Empty means no name was resolved, and the archive's own
                                        // file name is used as the fallback further down.
                                        string zipArchiveNameToUse = "";//wenn im Profile die Einstellung überschrieben werden soll


                                        // With StoreZipArchive the archive is also saved as a file
                                        // and recorded, and its saved file name without extension
                                        // becomes the archive name when the save succeeded or the
                                        // file was not overwritten.
                                        if (profile.TaskSaveAttachments.ZipManager.StoreZipArchive)
                                        {
                                            //Lediglich speichern
                                            TaskDataSaveAttachments taskDataSaveZipAttachment = new TaskDataSaveAttachments()
                                            {
                                                OriginalAttachmentName = attachmentFileName,
                                                EmailIsEmbedded = emailIsEmbedded
                                            };

                                            ProcessAttachment(taskObjects, taskDataSaveZipAttachment);

                                            if (taskDataSaveZipAttachment.ProcessStatus == TaskData.TaskProcessStatus.Success ||
                                                taskDataSaveZipAttachment.ProcessStatus == TaskData.TaskProcessStatus.NotOverwritten)
                                                zipArchiveNameToUse = System.IO.Path.GetFileNameWithoutExtension(taskDataSaveZipAttachment.FullPath);  //verwende den gespeicherten Dateinamen als ZIP Namen
                                        }
                                        else if (profile.TaskSaveAttachments.ZipManager.ZIPArchiveNameToUse == ZipManager.ZIPArchiveNames.MailSubject)
                                        {
                                            //Pseudospeichervorgang, um den eventuellen Erstellungsdatums-Platzhalter ersetzen zu können, falls kein Speichervorgang erfolgt
                                            TaskDataSaveAttachments taskDataSaveZipAttachment = new TaskDataSaveAttachments()
                                            {
                                                OriginalAttachmentName = attachmentFileName,
                                                EmailIsEmbedded = emailIsEmbedded
                                            };
                                            // The flag makes ProcessAttachment return before
                                            // AfterTaskFinished, so this run only produces the
                                            // resolved FullPath for the name and leaves no task
                                            // record; it is reset straight after.
                                            taskObjects.PseudoSaveZipArchive = true;
                                            ProcessAttachment(taskObjects, taskDataSaveZipAttachment);
                                            taskObjects.PseudoSaveZipArchive = false;

                                            if (taskDataSaveZipAttachment.ProcessStatus == TaskData.TaskProcessStatus.Success ||
                                                taskDataSaveZipAttachment.ProcessStatus == TaskData.TaskProcessStatus.NotOverwritten)
                                                zipArchiveNameToUse = System.IO.Path.GetFileNameWithoutExtension(taskDataSaveZipAttachment.FullPath);  //verwende den gespeicherten Dateinamen als ZIP Namen



                                        }



                                        // Entries are only processed when the archive opens;
                                        // otherwise nothing further is recorded for this manager.
                                        if (profile.TaskSaveAttachments.ZipManager.OpenArchive(attachmentO, attachmentRDO, attachmentFileName))
                                        {
                                            try
                                            {
                                                //gibt es den Archivnamen schon mit der Platzhalterauflösung (Wichtig beim Datumsplatzhalter) ?
                                                if (profile.TaskSaveAttachments.ZipManager.ZIPArchiveNameToUse == ZipManager.ZIPArchiveNames.MailSubject && string.IsNullOrEmpty(zipArchiveNameToUse))
                                                {
                                                    // Fallback when neither save produced a name; an
                                                    // empty path records an error for this profile and
                                                    // leaves the manager loop, with the finally block
                                                    // still closing the archive.
                                                    string fullPath = FileWriter.GetZIPFilePath(taskObjects, new TaskDataSaveAttachments() { OriginalAttachmentName = attachmentFileName, EmailIsEmbedded = emailIsEmbedded }, out storingFailureReason);

                                                    if (String.IsNullOrEmpty(fullPath))
                                                    {
                                                        storeBecauseOfMissingCommonFoldersPath = true;
                                                        break;
                                                    }

                                                    zipArchiveNameToUse = System.IO.Path.GetFileNameWithoutExtension(fullPath);  //verwende den gespeicherten Dateinamen als ZIP Namen

                                                }

                                                // With MailSubject and a resolved name such as
                                                // Invoice_2, that name is used; otherwise an
                                                // attachment data.zip gives data.
                                                taskObjects.ZipArchiveName = profile.TaskSaveAttachments.ZipManager.ZIPArchiveNameToUse == ZipManager.ZIPArchiveNames.MailSubject && !String.IsNullOrEmpty(zipArchiveNameToUse) ? zipArchiveNameToUse : System.IO.Path.GetFileNameWithoutExtension(attachmentFileName);

                                                // Directory entries are skipped, and each remaining
                                                // file entry is saved and recorded as a separate
                                                // task result.
                                                foreach (ZipEntry zipEntry in profile.TaskSaveAttachments.ZipManager.GetValidEntries().Where(z => z.IsDirectory == false))
                                                {
                                                    taskObjects.ZipEntry = zipEntry;

                                                    // The recorded name joins archive and entry path, so
                                                    // data.zip and docs/a.pdf give data.zip\docs/a.pdf
                                                    // on Windows.
                                                    TaskDataSaveAttachments taskDataSaveZipAttachment = new TaskDataSaveAttachments()
                                                    {
                                                        OriginalAttachmentName = System.IO.Path.Combine(attachmentFileName, zipEntry.FileName),
                                                        EmailIsEmbedded = emailIsEmbedded
                                                    };

                                                    ProcessAttachment(taskObjects, taskDataSaveZipAttachment);

                                                }
                                            }
                                            finally
                                            {
                                                // The archive is held by the profile's ZipManager,
                                                // so it is closed even after the break or an
                                                // exception before the next manager opens one.
                                                profile.TaskSaveAttachments.ZipManager.CloseArchive();
                                            }
                                        }

                                    }
                                    else
                                    {
                                        //einfacher Anhang
                                        TaskDataSaveAttachments taskDataSaveAttachment = new TaskDataSaveAttachments()
                                        {
                                            OriginalAttachmentName = attachmentFileName,
                                            EmailIsEmbedded = emailIsEmbedded
                                        };

                                        // Ordinary attachment: saved once per manager with the
                                        // current common folder path.
                                        ProcessAttachment(taskObjects, taskDataSaveAttachment);

                                    }


                                }

                                // A path failure writes one Error record for this attachment and
                                // profile, falling back to a generic message when no reason text
                                // was returned. Otherwise, for profiles set to stop after
                                // applying, the remaining profiles are skipped once this profile
                                // has processed the mail.
                                if (storeBecauseOfMissingCommonFoldersPath)
                                {
                                    TaskDataSaveAttachments taskData = new TaskDataSaveAttachments()
                                    {
                                        OriginalAttachmentName = attachmentFileName,
                                        EmailIsEmbedded = emailIsEmbedded,
                                        ProcessStatus = TaskData.TaskProcessStatus.Error,
                                        ErrorMessage = !string.IsNullOrEmpty(storingFailureReason) ? storingFailureReason : SharedGlobalStrings.DateiinhaltsplatzhalterKonnteNichtAngewendetWerden
                                    };
                                    _processData.AfterTaskFinished(taskObjects, taskData);
                                }
                                else if (profile.StopProcessingAfterApplying)
                                    if (_processData.GetEmailHasBeenProcessedByProfile(profile.Id))
                                        break;
                            }

                        }



                    }

                    // Clears the references after all profiles so taskObjects no longer points at
                    // this attachment or mail.
                    taskObjects.AttachmentRDO = null;
                    taskObjects.Attachment = null;
                    taskObjects.OriginalEMailRDO = null;
                    taskObjects.EMailRDO = null;
                    taskObjects.EMail = null;
                }


            }
            catch (System.Exception ex)
            {
                // Logged only; the caller is not told the item failed.
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Saves one attachment or ZIP entry through FileWriter, which fills in status and path on
        /// taskData, then records the result. Exceptions are logged and leave no task record.
        /// </summary>
        private void ProcessAttachment(TaskObjects taskObjects, TaskDataSaveAttachments taskData)
        {
            try
            {
                // With the extra-thread option, the save runs on a new STA thread that this thread
                // waits for, so the call stays synchronous.
                if (Options.Instance.Processing.UseExtraThread)
                {
                    Thread thread = new Thread(() =>
                    {
                        // For Redemption mails the session property is read on the new thread
                        // before saving; the discard only triggers its getter.
                        if (taskObjects.EMailRDO != null)
                            _ = _processData.SessionForThread;
                        FileWriter.Save(taskObjects, taskData);
                    });
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    // Waits at most 60 seconds (60000 ms) for the save thread. After that the
                    // thread is aborted and awaited, and taskData is recorded in the state it has
                    // left it.
                    if (!thread.Join(60000)) { thread.Abort(); thread.Join(); }  //max 60 Sekunden
                }
                else
                    FileWriter.Save(taskObjects, taskData);


                // Pseudo saves only resolve a name and must not appear as processed results.
                if (taskObjects.PseudoSaveZipArchive)
                    return;


                // Records the result whether the status is Success, NotOverwritten or Error.
                _processData.AfterTaskFinished(taskObjects, taskData);
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

        }

        #region Helper

        /// <summary>
        /// Reads the bytes of candidate attachments into AttachmentContentByName, keyed by file
        /// name, for content placeholders. Returns true when no profile needs content or every
        /// candidate was read, false on the first exception with its message in errorMessage.
        /// </summary>
        private bool TryGetAttachmentContentForPlaceholders(EmailAttachmentSetO set, TaskObjects taskObjects, out bool needsCollecting, out string errorMessage)
        {
            needsCollecting = false;
            errorMessage = "";

            taskObjects.AttachmentContentByName.Clear();

            // No profile with active extraction rules: the dictionary stays empty and
            // needsCollecting stays false.
            if (_processData.Profiles.Any(p => p.TaskSaveAttachments.StorageManager.GetHasActiveExtractionRules()) == false)
                return true;

            string path = null;
            try
            {

                // Set before the loop so the caller collects even when the read throws part way
                // through.
                needsCollecting = true;

                foreach (Microsoft.Office.Interop.Outlook.Attachment attachment in set.Attachments)
                {
                    // Candidates are non-null, non-empty, by-value attachments whose name matches
                    // the extraction rules of at least one profile, not necessarily a profile that
                    // is active.
                    if (attachment != null && attachment.Size > 0 &&
                        attachment.Type == OlAttachmentType.olByValue &&
                        _processData.Profiles.Any(p => TextExtractorFilter.GetIsValidAttachment(p.TaskSaveAttachments.StorageManager.FileContentExtractionRules, attachment.FileName))
                        )
                    {
                        //Inhalt lesen
                        path = AppData.GetTempFileName();
                        // Content is obtained by saving to a temp file and reading it back.
                        attachment.SaveAsFile(path);
                        byte[] content = System.IO.File.ReadAllBytes(path);

                        // Duplicate file names share one key: two attachments named scan.pdf give
                        // a list of two byte arrays in attachment order.
                        if (!taskObjects.AttachmentContentByName.ContainsKey(attachment.FileName))
                            taskObjects.AttachmentContentByName.Add(attachment.FileName, new List<byte[]>());

                        taskObjects.AttachmentContentByName[attachment.FileName].Add(content);

                        // A failed delete is ignored because the content has already been read.
                        try
                        {
                            //Datei löschen
                            System.IO.File.Delete(path);
                        }
                        catch { }
                    }
                }


                return true;

            }
            catch (System.Exception ex)
            {
                // The message is returned for the error record; content read before the failure
                // stays in the dictionary, and later attachments of the set are not read.
                errorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                // The temp copy of a failed read is deleted as well.
                try { if (path != null) System.IO.File.Delete(path); } catch { }
            }

            return false;
        }
        /// <summary>
        /// Redemption counterpart of the Outlook overload, with the same results and side effects,
        /// except that hidden attachments are also excluded.
        /// </summary>
        private bool TryGetAttachmentContentForPlaceholders(EmailAttachmentSetRDO set, TaskObjects taskObjects, out bool needsCollecting, out string errorMessage)
        {
            needsCollecting = false;
            errorMessage = "";

            taskObjects.AttachmentContentByName.Clear();

            if (_processData.Profiles.Any(p => p.TaskSaveAttachments.StorageManager.GetHasActiveExtractionRules()) == false)
                return true;


            string path = null;
            try
            {

                needsCollecting = true;

                foreach (Redemption.RDOAttachment attachment in set.Attachments)
                {
                    // Adds the Hidden check, so hidden attachments never supply placeholder
                    // content.
                    if (attachment != null && attachment.Size > 0 &&
                        attachment.Type == Redemption.rdoAttachmentType.olByValue &&
                        !attachment.Hidden &&
                        _processData.Profiles.Any(p => TextExtractorFilter.GetIsValidAttachment(p.TaskSaveAttachments.StorageManager.FileContentExtractionRules, attachment.FileName)))
                    {
                        //Inhalt lesen
                        path = AppData.GetTempFileName();
                        // Same temp-file round trip as the Outlook overload.
                        attachment.SaveAsFile(path);
                        byte[] content = System.IO.File.ReadAllBytes(path);

                        // Same duplicate-name grouping as the Outlook overload.
                        if (!taskObjects.AttachmentContentByName.ContainsKey(attachment.FileName))
                            taskObjects.AttachmentContentByName.Add(attachment.FileName, new List<byte[]>());

                        taskObjects.AttachmentContentByName[attachment.FileName].Add(content);

                        try
                        {
                            //Datei löschen
                            System.IO.File.Delete(path);
                        }
                        catch { }
                    }
                }


                return true;

            }
            catch (System.Exception ex)
            {
                // Message kept for the caller's error record before logging.
                errorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                // Removes the temp copy of the failed read when one was named.
                try { if (path != null) System.IO.File.Delete(path); } catch { }
            }

            // Reached only through the catch block.
            return false;
        }


        #endregion

        #endregion

    }

}
