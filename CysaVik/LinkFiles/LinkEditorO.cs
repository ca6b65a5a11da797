/*
 * Walks the mails of the chosen Outlook folders, reads each .attlnk attachment, maps its target
 * through LinkEditingInfo.GetEditedPath and records per mail whether the targets exist.
 * ProcessFolder goes through a folder's items one by one, reports progress and checks for
 * cancellation over the IPC object, and hands each mail to ProcessMail. Outside the preview,
 * ProcessMail replaces changed links with new attachments and saves the mail. Results collect in
 * _editingInfo.StatusInfos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace CysaVik.LinkFiles
{
    /// <summary>
    /// Checks and edits the link files of the mails through the Outlook object model.
    /// </summary>
    public class LinkEditorO : LinkEditor
    {
        public LinkEditorO(IPCData ipcData) : base(ipcData)
        {
            // Without Outlook the base leaves the info unloaded; an empty run then saves an empty
            // result.
            _editingInfo = _editingInfo ?? LinkEditingInfo.Load();
            // Clearing drops the status infos of an earlier run, so only this run's results are
            // collected.
            _editingInfo.StatusInfos.Clear();
            _preview = _editingInfo.Preview;
            _folderPaths = new List<string>();
            if (_nameSpace == null)
                return;
            try
            {
                _folderPaths = SubFolderHelper.GetFolderPathsO(_nameSpace, _editingInfo.GetProfilesOfFolders());
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        protected override int GetFolderEmailCount(string folderPath)
        {
            try
            {
                return OutlookHelper.GetFolderFromPath(_nameSpace, folderPath)?.Items.Count ?? 0;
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
                var folder = OutlookHelper.GetFolderFromPath(_nameSpace, folderPath);
                if (folder == null)
                    return;
                var items = folder.Items;
                // Outlook item collections are 1-based, so the loop runs from 1 to Count.
                for (int i = 1; i <= items.Count; i++)
                {
                    if (_ipcData.CancelPostProcessing)
                        return;
                    if (items[i] is Outlook.MailItem mail)
                        ProcessMail(mail, folderPath);
                    try
                    {
                        // The counter advances for every item, mail or not; a failed write to the
                        // IPC object is ignored so progress reporting never stops the walk.
                        _ipcData.PostProcessCurrentCount = _progressValue++;
                    }
                    catch { }
                    // OutlookHelper.Collect runs after every tenth item, at i = 10, 20 and so on.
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
        private void ProcessMail(Outlook.MailItem mail, string folderPath)
        {
            var statusInfo = new LinkEditingStatusInfo { AllFilesExist = true, EmailFolder = folderPath };
            var hasLinks = false;
            var missingFiles = new List<string>();
            try
            {
                statusInfo.ReceivedTime = mail.ReceivedTime;
                statusInfo.Subject = mail.Subject;
                var changedLinks = new List<(Outlook.Attachment Attachment, string TempPath)>();
                foreach (Outlook.Attachment attachment in mail.Attachments)
                {
                    if (attachment.Type != Outlook.OlAttachmentType.olByValue || !LinkEditingInfo.GetIsLinkFile(attachment.FileName))
                        continue;
                    hasLinks = true;
                    // A new Guid folder for each link keeps link files of the same name apart and
                    // lets the file keep the attachment's name, which is reused as the display
                    // name when the link is added back.
                    var tempPath = Path.Combine(GetTempPath(), Guid.NewGuid().ToString(), attachment.FileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(tempPath));
                    attachment.SaveAsFile(tempPath);
                    var linkPath = File.ReadAllText(tempPath, Encoding.UTF8).Trim();
                    var editedPath = _editingInfo.GetEditedPath(linkPath);
                    // The existence check uses the edited path, so a preview reports targets as
                    // they would be after editing; e.g. with OldPath C:\A and NewPath D:\B, the
                    // link C:\A\x.pdf is checked as D:\B\x.pdf.
                    if (!File.Exists(editedPath))
                        missingFiles.Add(editedPath);
                    if (!_preview && editedPath != linkPath)
                    {
                        File.WriteAllText(tempPath, editedPath);
                        changedLinks.Add((attachment, tempPath));
                    }
                    else
                        DeleteTempFile(tempPath);
                }

                // Attachments are removed and added only after the foreach, so mail.Attachments is
                // not changed while it is being enumerated.
                foreach (var link in changedLinks)
                {
                    link.Attachment.Delete();
                    mail.Attachments.Add(link.TempPath, Outlook.OlAttachmentType.olByValue, Type.Missing, Path.GetFileName(link.TempPath));
                }
                if (changedLinks.Any())
                    mail.Save();
                changedLinks.ForEach(l => DeleteTempFile(l.TempPath));
            }
            catch (Exception ex)
            {
                statusInfo.ErrorMsg = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex, folderPath));
            }

            // Set after the try, so a mail that failed partway still reports the missing targets
            // found up to that point.
            statusInfo.AllFilesExist = !missingFiles.Any();
            statusInfo.PathOfMissingFile = string.Join("; ", missingFiles);
            if (hasLinks || !string.IsNullOrEmpty(statusInfo.ErrorMsg))
                _editingInfo.StatusInfos.Add(statusInfo);
        }

        internal static void DeleteTempFile(string tempPath)
        {
            try
            {
                File.Delete(tempPath);
                // Directory.Delete removes only the now empty Guid folder; any failure is
                // swallowed.
                Directory.Delete(Path.GetDirectoryName(tempPath));
            }
            catch { }
        }
    }
}
