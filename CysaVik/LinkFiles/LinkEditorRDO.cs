/*
 * Checks the link attachments of the mails in the profile folders through the Redemption session
 * and, outside the preview, rewrites the ones whose target path has been edited. The constructor
 * prepares the shared state: the editing info with its status list cleared, the preview flag and
 * the folder paths. GetFolderEmailCount and ProcessFolder override the base editor. ProcessFolder
 * walks one folder's items and passes each mail to ProcessMail. ProcessMail appends one status
 * info per mail that has links or fails to _editingInfo.StatusInfos, and advances the shared
 * _progressValue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Redemption;

namespace CysaVik.LinkFiles
{
    /// <summary>
    /// Checks and edits the link files of the mails through the Redemption objects.
    /// </summary>
    public class LinkEditorRDO : LinkEditor
    {
        public LinkEditorRDO(IPCData ipcData) : base(ipcData)
        {
            // Without Outlook the base leaves the info unloaded; an empty run then saves an empty
            // result.
            _editingInfo = _editingInfo ?? LinkEditingInfo.Load();
            // Status infos left from an earlier run are removed, so the saved result lists only
            // this run's mails.
            _editingInfo.StatusInfos.Clear();
            _preview = _editingInfo.Preview;
            // The list starts empty, so _folderPaths is never null when the session is missing or
            // the lookup below throws.
            _folderPaths = new List<string>();
            if (_session == null)
                return;
            try
            {
                _folderPaths = SubFolderHelper.GetFolderPathsRDO(_session, _editingInfo.GetProfilesOfFolders());
            }
            catch (Exception ex)
            {
                // A failed lookup is only logged; the editor then has no folders to process.
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        protected override int GetFolderEmailCount(string folderPath)
        {
            try
            {
                // A folder that is not found counts as 0 mails, the same as a failed read.
                return OutlookHelper.GetFolderFromPath(_session, folderPath)?.Items.Count ?? 0;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, folderPath));
                return 0;
            }
        }

        protected override void ProcessFolder(string folderPath)
        {
            try
            {
                var folder = OutlookHelper.GetFolderFromPath(_session, folderPath);
                if (folder == null)
                    return;
                var items = folder.Items;
                // Redemption item collections are 1-based, so i runs from 1 to Count inclusive.
                for (int i = 1; i <= items.Count; i++)
                {
                    // Cancellation is checked before each item, so a cancel leaves the remaining
                    // items untouched.
                    if (_ipcData.CancelPostProcessing)
                        return;
                    if (items[i] is RDOMail mail)
                        ProcessMail(mail, folderPath);
                    try
                    {
                        // Items that are not mails still advance the progress. The post-increment
                        // reports the value before counting the item, so the first item reports 0.
                        _ipcData.PostProcessCurrentCount = _progressValue++;
                    }
                    catch { }
                    // OutlookHelper.Collect runs after items 10, 20, 30 and so on.
                    if (i % 10 == 0)
                        OutlookHelper.Collect();
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, folderPath));
            }
        }

        /// <summary>
        /// Reads every link of the mail, checks its (edited) target and, outside the preview,
        /// replaces a changed link by a new attachment of the same name. Mails without links get
        /// no status info.
        /// </summary>
        private void ProcessMail(RDOMail mail, string folderPath)
        {
            // AllFilesExist is overwritten from missingFiles at the end, after any exception as
            // well.
            var statusInfo = new LinkEditingStatusInfo { AllFilesExist = true, EmailFolder = folderPath };
            var hasLinks = false;
            var missingFiles = new List<string>();
            try
            {
                statusInfo.ReceivedTime = mail.ReceivedTime;
                statusInfo.Subject = mail.Subject;
                // Changes are gathered first and applied after the loop, so the attachment
                // collection is not altered while the foreach walks it.
                var changedLinks = new List<(RDOAttachment Attachment, string TempPath)>();
                foreach (RDOAttachment attachment in mail.Attachments)
                {
                    if (attachment.Type != rdoAttachmentType.olByValue || !LinkEditingInfo.GetIsLinkFile(attachment.FileName))
                        continue;
                    hasLinks = true;
                    // A new GUID folder for each link keeps the attachment's own file name, which
                    // is reused at the re-add, and two links with the same name do not overwrite
                    // each other.
                    var tempPath = Path.Combine(GetTempPath(), Guid.NewGuid().ToString(), attachment.FileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(tempPath));
                    attachment.SaveAsFile(tempPath);
                    // The whole UTF-8 content, trimmed, is taken as the target path.
                    var linkPath = File.ReadAllText(tempPath, Encoding.UTF8).Trim();
                    var editedPath = _editingInfo.GetEditedPath(linkPath);
                    // The edited target is checked in the preview too, so the preview also reports
                    // missing files.
                    if (!File.Exists(editedPath))
                        missingFiles.Add(editedPath);
                    if (!_preview && editedPath != linkPath)
                    {
                        File.WriteAllText(tempPath, editedPath);
                        changedLinks.Add((attachment, tempPath));
                    }
                    else
                        LinkEditorO.DeleteTempFile(tempPath);
                }

                foreach (var link in changedLinks)
                {
                    link.Attachment.Delete();
                    mail.Attachments.Add(link.TempPath, rdoAttachmentType.olByValue, Type.Missing, Path.GetFileName(link.TempPath));
                }
                // The mail is saved once, and only when at least one link was replaced.
                if (changedLinks.Any())
                    mail.Save();
                changedLinks.ForEach(l => LinkEditorO.DeleteTempFile(l.TempPath));
            }
            catch (Exception ex)
            {
                statusInfo.ErrorMsg = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex, folderPath));
            }

            statusInfo.AllFilesExist = !missingFiles.Any();
            statusInfo.PathOfMissingFile = string.Join("; ", missingFiles);
            // A mail with no link attachments gets a status info only when reading it failed.
            if (hasLinks || !string.IsNullOrEmpty(statusInfo.ErrorMsg))
                _editingInfo.StatusInfos.Add(statusInfo);
        }
    }
}
