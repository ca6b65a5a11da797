/*
 * Provides two checks. The first decides whether the current Windows user may process for a
 * profile that shares a user-info file. GetHasValidUserInfo opens that file exclusively and reads
 * "name;time" lines. It grants the right when this user holds the latest entry, or when the latest
 * entry is more than five minutes old, and then rewrites the file with this user's time. The
 * second check, GetEmailMatchesAnyGroupProfile, walks the profiles with date and folder checks
 * like the save tasks. It returns true at the first mail-and-attachment match found by GetIsMatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using CysaVik;
using CysaVik.Classes;
using Redemption;

namespace IXDEVOProcessor.Classes
{
    public class UserInfoValidator
    {
        public bool GetHasValidUserInfo(Profile profile, DateTime processingStartTime) {
            // A profile without a shared file, or with a blank path, needs no check and counts as
            // valid.
            if (!profile.UseSharedUserInfoFile || String.IsNullOrWhiteSpace(profile.PathToUserInfoFile)) {
                return true;
            }
            // Try several times before receding to process item
            for (int i = 0; i < 30; i++) { 
                // Each failed attempt waits 30 ms, so all 30 attempts take at least about 0.9 s
                // before false is returned.
                FileStream fs = null;
                try {
                    // OpenOrCreate turns a missing file into an empty one. FileShare.None keeps
                    // other processes out until the streams are disposed, so they fail to open and
                    // retry while this one reads and rewrites.
                    fs = new FileStream(profile.PathToUserInfoFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    using (var sr = new StreamReader(fs))
                    using (var sw = new StreamWriter(fs)) {
                        // Matched by exact, case-sensitive string equality against the identifiers
                        // in the file.
                        string userName = WindowsIdentity.GetCurrent().Name;
                        // All entries are kept so the file can be written back in the same order,
                        // with only this user's timestamps changed.
                        List<(string Identifier, DateTime Timestamp)> userInfos = new List<(string Identifier, DateTime Timestamp)>();
                        (string Identifier, DateTime Timestamp) thisInfo = ("", DateTime.MinValue);
                        (string Identifier, DateTime Timestamp) mostRecent = ("", DateTime.MinValue);
                        while (true) {
                            string line = sr.ReadLine();
                            if (line == null) {
                                break;
                            }
                            // A blank line, such as a trailing one added by hand, holds no entry.
                            if (line.Trim().Length == 0) {
                                continue;
                            }
                            string[] parts = line.Split(';');
                            try {
                                // A line must split into exactly two parts at ';'. Any other
                                // count, or a time that DateTime.Parse cannot read, is logged and
                                // returns false at once, without retrying and with the file
                                // unchanged.
                                if (parts.Length != 2) {
                                    throw new Exception("Identifier \"UserName;DateTime\" contains more than one semicolon.");
                                }
                                thisInfo = (parts[0], DateTime.Parse(parts[1]));
                                // The comparison is strictly greater, so among equal timestamps
                                // the first line read stays most recent.
                                if (thisInfo.Timestamp > mostRecent.Timestamp) {
                                    mostRecent = thisInfo;
                                }

                                userInfos.Add(thisInfo);
                            }
                            catch (Exception ex) {
                                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                                return false;
                            }
                        }

                        // Example: with entries A;10:00 and B;10:03, B is most recent. B is valid
                        // at once and its time becomes processingStartTime. A asking at 10:06 is
                        // refused after 3 minutes, but at 10:09, 6 minutes have passed, so A's
                        // entry is updated and A is valid.
                        if (mostRecent.Identifier == userName) {
                            // Valid already, update timestamp.
                            fs.Seek(0, SeekOrigin.Begin);
                            // Truncating after seeking to the start replaces the whole file, so no
                            // old text is left behind the rewritten list.
                            fs.SetLength(0);
                            for (int j = 0; j < userInfos.Count; j++) {
                                if (userInfos[j].Identifier == userName) {
                                    userInfos[j] = (userInfos[j].Identifier, processingStartTime);
                                }
                            }
                            for (int j = 0; j < userInfos.Count; j++) {
                                // Timestamps are written in the default DateTime format and read
                                // back with DateTime.Parse, both under the current culture; the
                                // writer flushes when disposed at the end of the using block.
                                sw.WriteLine(String.Format("{0};{1}", userInfos[j].Identifier, userInfos[j].Timestamp));
                            }
                            return true;
                        }
                        else if ((DateTime.Now - mostRecent.Timestamp).TotalMinutes > 5) {
                            // No one has been active recently. Write new info and valid.
                            fs.Seek(0, SeekOrigin.Begin);
                            fs.SetLength(0);

                            // A user not yet listed is appended at the end, while a listed one
                            // keeps its place with a new time. An empty file leaves the latest
                            // time at DateTime.MinValue, so the first caller claims the file here.
                            if (!userInfos.Any((item) => { return item.Identifier == userName; })) {
                                userInfos.Add((userName, processingStartTime));
                            }
                            else {
                                for (int j = 0; j < userInfos.Count; j++) {
                                    if (userInfos[j].Identifier == userName) {
                                        userInfos[j] = (userInfos[j].Identifier, processingStartTime);
                                    }
                                }
                            }
                            for (int j = 0; j < userInfos.Count; j++) {
                                sw.WriteLine(String.Format("{0};{1}", userInfos[j].Identifier, userInfos[j].Timestamp));
                            }
                            return true;
                        }
                        else {
                            // Not valid.
                            return false;
                        }
                    }
                }
                catch (Exception) { 
                    // Errors outside the per-line handler, such as failing to open, read or write,
                    // end up here, and the attempt is repeated.
                    Thread.Sleep(30);
                }
            }
            // Reached only when all 30 attempts threw.
            return false;
        }

        /// <summary>
        /// Returns true at the first profile and item whose mail and attachment match, leaving that
        /// profile, mail and attachment on taskObjects; otherwise it returns false. Unlike the save
        /// tasks, it checks every profile, active for saving or not, and makes no catch-up or
        /// embedded check.
        /// </summary>
        public bool GetEmailMatchesAnyGroupProfile(TaskObjects taskObjects, ProcessData processData, DateTime detectedDate, EmailAttachmentSetsO emailAttachmentSetsO, EmailAttachmentSetsRDO emailAttachmentSetsRDO) {
            bool didMatchValue = false;

            // Run each profile and look for Match value of true. Isn't perfect, but covers most cases.
            foreach (Profile profile in processData.Profiles) {
                // Ignore a profile if it was created after run processes started (typically due to a tool running due to a prior item).
                if (processData.ProcessType == ProcessedItem.ItemProcessType.Regular && profile.CreationTime > detectedDate) {
                    continue;
                }
                
                // Ensure email directory is what the current profile should look at.
                if (processData.ProfilePaths[profile.Id].Any(f => f.Equals(taskObjects.EmailFolderPath, StringComparison.CurrentCultureIgnoreCase))) {

                    // These flags match the save tasks' rule except that storage file-name
                    // properties are not considered.
                    bool allowNullAttachmentByFaf = (String.IsNullOrEmpty(profile.Filter.Filename) &&
                        String.IsNullOrEmpty(profile.Filter.FilenameDNC) && (profile.Filter.FileSize.Operator == FileSizeFilter.ComparisonOperators.None));
                    bool allowNullAttachmentWat = (String.IsNullOrEmpty(profile.Filter.Filename) &&
                        (profile.Filter.FileSize.Operator == FileSizeFilter.ComparisonOperators.None));

                    // Save email contents
                    taskObjects.Profile = profile;

                    if (emailAttachmentSetsO != null) {
                        foreach (var item in emailAttachmentSetsO.Items) {
                            taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(item.Email, item.Attachments, processData.EmailInfo.OriginalEmailFolderPath, -1));
                            taskObjects.EMail = item.Email;
                            var allowNullAttachment = item.Attachments.Count > 0 && allowNullAttachmentByFaf || item.Attachments.Count == 0 && allowNullAttachmentWat;
                            if (GetResultOfIterateAttachments(item.Attachments, null, allowNullAttachment)) {
                                return true;
                            }
                        }
                    }

                    // emailAttachmentSetsRDO should be null when emailAttachmentSetsO is not null.
                    if (emailAttachmentSetsRDO != null) {
                        foreach (var item in emailAttachmentSetsRDO.Items) {
                            taskObjects.EmailInfo = EmailInfos.Instance.GetExistingOrNewEmailInfo(new EmailInfo(item.Email, item.Attachments, processData.EmailInfo.OriginalEmailFolderPath, -1));
                            taskObjects.OriginalEMailRDO = item.OriginalEmail;
                            taskObjects.EMailRDO = item.Email;
                            var allowNullAttachment = item.Attachments.Count > 0 && allowNullAttachmentByFaf || item.Attachments.Count == 0 && allowNullAttachmentWat;
                            if (GetResultOfIterateAttachments(null, item.Attachments, allowNullAttachment)) {
                                return true;
                            }
                        }
                    }
                }
            }
            return didMatchValue;

            bool GetResultOfIterateAttachments(List<Microsoft.Office.Interop.Outlook.Attachment> attachmentsO, List<RDOAttachment> attachmentsRDO, bool allowNullAttachment) {

                // A single GetIsMatch call with allowNullAttachment true decides the result, and
                // on this path the fields on taskObjects are not cleared.
                if (allowNullAttachment) {
                    return (GetIsMatch(taskObjects, true));
                }

                if (attachmentsO != null) {
                    foreach (Microsoft.Office.Interop.Outlook.Attachment attachmentO in attachmentsO) {
                        taskObjects.Attachment = attachmentO;
                        if (GetIsMatch(taskObjects, false)) {
                            return true;
                        }
                    }
                }
                if (attachmentsRDO != null) {
                    foreach (RDOAttachment attachmentRDO in attachmentsRDO) {
                        taskObjects.AttachmentRDO = attachmentRDO;
                        if (GetIsMatch(taskObjects, false)) {
                            return true;
                        }
                    }
                }

                // Reached only when no attachment matched; a match returns earlier and keeps its
                // state on taskObjects.
                taskObjects.AttachmentRDO = null;
                taskObjects.Attachment = null;
                taskObjects.OriginalEMailRDO = null;
                taskObjects.EMailRDO = null;
                taskObjects.EMail = null;

                return false;
            }
        }

        /// <summary>
        /// The mail filter is tested first, and the attachment filter only when it passes. A set
        /// EMailRDO selects the RDO overload; otherwise the Outlook mail and attachment are used.
        /// Any exception is logged and counts as no match.
        /// </summary>
        private bool GetIsMatch(TaskObjects taskObjects, bool allowNullAttachment) {
            bool didMatch = false;
            try {
                didMatch = taskObjects.Profile.Filter.IsValidMail(taskObjects.EmailInfo);
                if (didMatch) {
                    if (taskObjects.EMailRDO != null) {
                        didMatch &= taskObjects.Profile.Filter.IsValidAttachment(taskObjects.AttachmentRDO, taskObjects.Profile.EmbeddedMessageHandling, allowNullAttachment);
                    }
                    else {
                        didMatch &= taskObjects.Profile.Filter.IsValidAttachment(taskObjects.EMail, taskObjects.Attachment, taskObjects.Profile.EmbeddedMessageHandling, allowNullAttachment);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
            return didMatch;
        }
    }
}
