/*
 * Resolves Outlook folders from backslash-separated paths, either through the Outlook object model
 * or through a Redemption RDO session, optionally creating folders that are missing.
 * GetDestinationFolder builds on this by appending subfolders that StorageManager computes for an
 * email, matching existing children by name and adding the rest. Segments may contain %2F and %5C,
 * which become / and \ only after splitting, so folder names can hold these characters. After
 * lookups the helpers force garbage collection and wait for finalizers, which gives COM wrappers a
 * chance to be released. Lookup failures are written to ErrorLog and returned as null.
 */
using Microsoft.Office.Interop.Outlook;
using Redemption;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Text;
using System.Threading;

namespace CysaVik
{
    public static class OutlookHelper
    {
        /// <summary>
        /// DASL filter that keeps items whose message class is exactly IPM or starts with IPM.Note
        /// or IPM.Mail.
        /// </summary>
        public const string cMessageClassFilter = @"""http://schemas.microsoft.com/mapi/proptag/0x001a001e"" = 'IPM' or ""http://schemas.microsoft.com/mapi/proptag/0x001a001e"" Like 'IPM.Note%' or ""http://schemas.microsoft.com/mapi/proptag/0x001a001e"" Like 'IPM.Mail%'";
        /// <summary>
        /// Percent-encoded forms of backslash and slash, decoded per segment after the path is
        /// split on backslashes.
        /// </summary>
        public const string cPlaceholderBackslash = "%5C";
        public const string cPlaceholderSlash = "%2F";
        public static void CollectWithPause()
        {
            Collect();
            // Without a sleep, the var Processed in clsUserHandler would not update properly
            Thread.Sleep(15);
        }
        public static void Collect()
        {
            // Two rounds, because objects whose finalizers run in the first round can only be
            // reclaimed by the second.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        public static void Collect(bool collectWithPause)
        {
            if (collectWithPause)
            {
                CollectWithPause();
            }
            else
            {
                Collect();
            }
        }
        /// <summary>
        /// Used in folder loops to collect every tenth item rather than each one.
        /// </summary>
        public static void CollectWhen(bool condition)
        {
            if (condition)
            {
                Collect();
            }
        }
        public static Folder GetFolderFromPath(NameSpace outlookNameSpace, string folderPath, bool createMissingFolders = false)
        {
            // Reads Session in ten passes; a failure whose message contains 0x800706B waits one
            // second, other failures go straight to the next pass, and only a failure on the tenth
            // pass is logged. The namespace passed in is returned whatever happened, so GetFolder
            // still runs if Outlook never answered.
            NameSpace GetOutlookNameSpace()
            {
                int Count = 0;
                const int MaxCount = 10;
                while (Count++ < MaxCount)
                {
                    try
                    {
                        var session = outlookNameSpace.Session;
                    }
                    catch (Exception ex)
                    {
                        if (Count == MaxCount)
                        {
                            ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                        }
                        if (ex.Message.Contains("0x800706B"))
                        {
                            // It should take 10 retries and hence 10 seconds for Outlook to be ready
                            Thread.Sleep(1000);
                        }
                    }
                }
                return outlookNameSpace;
            }
            var folder = GetFolder(GetOutlookNameSpace(), folderPath, createMissingFolders);
            Collect();
            return folder;
        }
        public static Redemption.RDOFolder GetFolderFromPath(RDOSession session, string folderPath, bool createMissingFolders = false)
        {
            var folder = GetFolder(session, folderPath, createMissingFolders);
            Collect();
            return folder;
        }
        /// <summary>
        /// The root is found by the first segment, tried in turn against session folder names,
        /// store display names, and the Folders indexer; the remaining segments are then walked one
        /// level at a time.
        /// </summary>
        private static Folder GetFolder(NameSpace outlookNameSpace, string folderPath, bool createMissingFolders = false)
        {
            Folder folder = null;
            string separator = @"\";
            try
            {
                folderPath = GetFolderPathWithoutLeadingOrTrailingBackslash(folderPath);
                // For example, "\Mailbox\Inbox\A%2FB\" is trimmed and split into Mailbox, Inbox
                // and A/B.
                string[] folders = folderPath.Split(separator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < folders.Length; i++)
                {
                    folders[i] = folders[i].Replace(cPlaceholderSlash, "/").Replace(cPlaceholderBackslash, @"\");
                }

                // First try: Session
                if (folder == null)
                {
                    // Outlook collections are 1-based, hence the loop from 1 to Count.
                    for (int i = 1; i <= outlookNameSpace.Session.Folders.Count; i++)
                    {
                        if (outlookNameSpace.Session.Folders[i].Name == folders.First())
                        {
                            folder = outlookNameSpace.Session.Folders[i] as Folder;
                            if (folder != null)
                                break;
                        }
                    }
                }

                // Second try: Stores
                if (folder == null)
                {
                    for (int i = 1; i <= outlookNameSpace.Stores.Count; i++)
                    {
                        if (outlookNameSpace.Stores[i].DisplayName == folders.First())
                        {
                            folder = outlookNameSpace.Stores[i].GetRootFolder() as Folder;
                            if (folder != null)
                                break;
                        }
                    }
                }

                // Third try: Folders
                if (folder == null)
                {
                    // If this indexer throws, the outer catch logs the path and returns null.
                    folder = outlookNameSpace.Folders[folders.First()] as Folder;
                }

                // Get subfolders
                if (folder != null)
                {
                    // If the area holding the emails is the inbox of e.g. a shared (= delegated) mailbox, the path starts with the folder name "Inbox".
                    var cleanCurrentFolderPath = GetFolderPathWithoutLeadingOrTrailingBackslash(folder.FolderPath);
                    var cleanFolderPath = folderPath.Replace(cPlaceholderSlash, "/").Replace(cPlaceholderBackslash, @"\");
                    // The comparison ignores case and accepts the path both with and without
                    // placeholders decoded; when the root already is the target, no segments are
                    // walked.
                    if (cleanCurrentFolderPath.Equals(folderPath, StringComparison.CurrentCultureIgnoreCase) ||
                         cleanCurrentFolderPath.Equals(cleanFolderPath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return folder;
                    }

                    foreach (var part in folders.Skip(1))
                    {
                        Folders subFolders = folder.Folders;
                        try
                        {
                            // A failing indexer is treated the same as a missing folder.
                            folder = subFolders[part] as Folder;
                        }
                        catch
                        {
                            folder = null;
                        }
                        if (folder == null)
                        {
                            if (createMissingFolders)
                            {
                                folder = subFolders.Add(part) as Folder;
                            }
                            else
                            {
                                // Without creation, one missing segment makes the whole lookup
                                // return null.
                                return null;
                            }
                        }
                    }
                }
                return folder;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, folderPath));
                return null;
            }
        }
        /// <summary>
        /// Matches the first segment against store Name only, then hands the rest of the path to
        /// RDOStore2.GetFolderFromPath; placeholders are not decoded here. A matching store that is
        /// not an RDOStore2 ends the search with null.
        /// </summary>
        private static RDOFolder GetFolder(RDOSession session, string folderPath, bool createMissingFolders = false)
        {
            string separator = @"\";
            try
            {
                folderPath = GetFolderPathWithoutLeadingOrTrailingBackslash(folderPath);
                string[] folders = folderPath.Split(separator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                var storeName = folders.First();
                // For example, "Store\A\B" gives "A\B".
                var folderPathWithoutStoreName = string.Join(separator, folders.Skip(1));

                for (int i = 1; i <= session.Stores.Count; i++)
                {
                    if (session.Stores[i].Name == folders.First())
                    {
                        var store = session.Stores[i] as RDOStore2;
                        if (store == null)
                            break;
                        return store.GetFolderFromPath(folderPathWithoutStoreName, createMissingFolders);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, folderPath));
                return null;
            }
        }
        private static string GetFolderPathWithoutLeadingOrTrailingBackslash(string folderPath)
        {
            // Only spaces and backslashes at the ends are removed; empty inner segments are
            // dropped later by Split with RemoveEmptyEntries.
            folderPath = folderPath.Trim(new[] { ' ', '\\' });
            return folderPath;
        }
        /// <summary>
        /// Resolves the fixed path, creating missing folders, then descends through each computed
        /// subfolder, and extends fullDestinationPath by the subfolder text.
        /// </summary>
        public static Folder GetDestinationFolder(NameSpace nameSpace, EmailInfo emailInfo, string fixedPath, string subdirs, out string fullDestinationPath)
        {
            fullDestinationPath = fixedPath;
            var destFolder = GetFolderFromPath(nameSpace, fixedPath, true);
            if (destFolder != null)
            {
                if (!string.IsNullOrWhiteSpace(subdirs))
                {
                    var subFolders = GetDestinationSubFolders(emailInfo, fixedPath, subdirs, ref fullDestinationPath);
                    foreach (var subFolder in subFolders)
                    {
                        var folders = destFolder.Folders;
                        bool found = false;
                        for (int i = 1; i <= folders.Count; i++)
                        {
                            // The loop does not stop on a match, so with several names equal
                            // ignoring case the last one is used.
                            if (folders[i].Name.ToLower() == subFolder.ToLower())
                            {
                                destFolder = folders[i] as Folder;
                                found = true;
                            }
                            // Collects after items 10, 20, 30 and so on.
                            CollectWhen(i % 10 == 0);
                        }
                        if (!found)
                        {
                            // Each missing level is created under the folder reached so far, so
                            // later subfolders nest beneath it.
                            destFolder = folders.Add(subFolder) as Folder;
                        }
                        Collect();
                    }
                }
            }
            return destFolder;
        }
        /// <summary>
        /// Same descent as the Outlook overload, using RDO folders, which need no cast.
        /// </summary>
        public static RDOFolder GetDestinationFolder(RDOSession session, EmailInfo emailInfo, string fixedPath, string subdirs, out string fullDestinationPath)
        {
            fullDestinationPath = fixedPath;
            var destFolder = GetFolderFromPath(session, fixedPath, true);
            if (destFolder != null)
            {
                if (!string.IsNullOrWhiteSpace(subdirs))
                {
                    var subFolders = GetDestinationSubFolders(emailInfo, fixedPath, subdirs, ref fullDestinationPath);
                    foreach (var subFolder in subFolders)
                    {
                        var folders = destFolder.Folders;
                        bool found = false;
                        for (int i = 1; i <= folders.Count; i++)
                        {
                            if (folders[i].Name.ToLower() == subFolder.ToLower())
                            {
                                destFolder = folders[i];
                                found = true;
                            }
                            CollectWhen(i % 10 == 0);
                        }
                        if (!found)
                        {
                            destFolder = folders.Add(subFolder);
                        }
                        Collect();
                    }
                }
            }
            return destFolder;
        }
        /// <summary>
        /// Asks StorageManager for the subfolder text of this email, appends it to
        /// fullDestinationPath and returns its segments. For example, fixed path "Mailbox\Archive"
        /// with subfolders "Clients\North" yields "Mailbox\Archive\Clients\North" and the list
        /// Clients, North.
        /// </summary>
        private static List<string> GetDestinationSubFolders(EmailInfo emailInfo, string fixedPath, string subdirs, ref string fullDestinationPath)
        {
            var sm = new StorageManager(StorageManager.StorageObjectType.EMail);
            sm.FixedPath = fixedPath;
            var mailWrapper = emailInfo.GetMailWrapper();
            var subfolders = sm.GetSubfolders(subdirs, mailWrapper, null);
            if (!string.IsNullOrWhiteSpace(subfolders))
            {
                fullDestinationPath = (fullDestinationPath + "\\" + subfolders).Trim();
            }
            // Empty segments are dropped and each remaining name is trimmed of surrounding spaces.
            return subfolders.Split(new string[] {"\\"}, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }
        /// <summary>
        /// A charset in the Content-Type value overrides the given encoding, for example
        /// "text/plain; charset=utf-8" reads as UTF-8; a malformed value makes the ContentType
        /// constructor throw. StreamReader still switches encoding if the data starts with a byte
        /// order mark.
        /// </summary>
        public static string GetString(byte[] data, string contentTypeValue, Encoding encoding)
        {
            if (!string.IsNullOrEmpty(contentTypeValue))
            {
                var contentType = new ContentType(contentTypeValue);
                if (!string.IsNullOrEmpty(contentType.CharSet))
                    encoding = Encoding.GetEncoding(contentType.CharSet);
            }
            using (var stream = new MemoryStream(data, false))
            {
                using (StreamReader sr = new StreamReader(stream, encoding))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
