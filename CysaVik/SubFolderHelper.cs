/*
 * Collects the distinct Outlook folder paths listed in each profile's CheckedFoldersList and, for
 * profiles with IncludingSubFolders set, every folder beneath them. It does this once through the
 * Outlook object model (GetFolderPathsO) and once through Redemption (GetFolderPathsRDO). Each
 * call uses one dictionary as a work list that maps each path to a SubfolderCheckStates value.
 * Roots to expand start as NotCheckedYet; each pass reads the children of every NotCheckedYet
 * entry, marks it Checked and adds unseen children as NotCheckedYet, until a pass leaves none.
 * Child paths are made of folder names escaped by ReplaceSlashesWithEntities and joined with
 * backslashes, and errors while reading a folder's children are logged to ErrorLog while the walk
 * goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Redemption;

namespace CysaVik
{
    /// <summary>
    /// manages folder navigation and returns the list of folder paths
    /// </summary>
    public static class SubFolderHelper
    {
        /// <summary>
        /// Checked folders have had their children read, or need not; NotCheckedYet folders still
        /// need it.
        /// </summary>
        public enum SubfolderCheckStates
        {
            Checked,
            NotCheckedYet
        }

        /// <summary>
        /// Returns each path once. A root already in the dictionary, whether as an earlier root or
        /// as a subfolder found earlier, is skipped and keeps its existing state. So if two
        /// profiles list the same path, the first profile's IncludingSubFolders setting decides
        /// whether it is expanded.
        /// </summary>
        public static List<string> GetFolderPathsO(NameSpace nameSpace, List<Profile> profiles)
        {
            // The key is the folder path and the value tells whether its children still have to be
            // read; only the keys are returned.
            Dictionary<string, SubfolderCheckStates> folderPathDict = new Dictionary<string, SubfolderCheckStates>();

            foreach (var profile in profiles)
            {
                foreach (var path in profile.FolderManager.CheckedFoldersList)
                {
                    int counter = 0;
                    if (!folderPathDict.ContainsKey(path))
                    {
                        var readSubFolders = profile.FolderManager.IncludingSubFolders;

                        // Without subfolder reading the root goes in as Checked, so the work loop
                        // in AddFolder never expands it.
                        SubfolderCheckStates subfolderCheckStateCheck = readSubFolders ? SubfolderCheckStates.NotCheckedYet : SubfolderCheckStates.Checked;
                        AddFolder(nameSpace, folderPathDict, path, readSubFolders, subfolderCheckStateCheck);

                        if (counter++ % 10 == 0)
                        {
                            OutlookHelper.Collect();
                        }
                    }

                    OutlookHelper.Collect();
                }
            }

            return folderPathDict.Keys.ToList();
        }

        /// <summary>
        /// Adds the root, then expands the work list level by level. Each earlier call leaves every
        /// entry Checked, so only this root's tree is walked. For a root \\Box\Inbox, pass 1 reads
        /// Inbox and adds \\Box\Inbox\A and \\Box\Inbox\B, pass 2 reads A and B, and the loop ends
        /// on the first pass that adds nothing new. Dictionary.Add throws on a duplicate key, which
        /// is why callers check ContainsKey first.
        /// </summary>
        private static void AddFolder(NameSpace nameSpace, Dictionary<string, SubfolderCheckStates> folderPathDict, string folderPath, bool readSubfolders, SubfolderCheckStates checkState)
        {
            folderPathDict.Add(folderPath, checkState);

            // add subfolders of folder recursively to float list
            if (readSubfolders)
            {
                // The NotCheckedYet keys are copied with ToList because AddSubfoldersFromFolder
                // writes to the dictionary, and changing a Dictionary while enumerating it throws
                // InvalidOperationException.
                while (folderPathDict.Where(p => p.Value == SubfolderCheckStates.NotCheckedYet).Select(p => p.Key).ToList() is var notCheckedFolderPathList && notCheckedFolderPathList.Count > 0)
                {
                    var counter = 0;
                    foreach (var notCheckedFolderPath in notCheckedFolderPathList)
                    {
                        AddSubfoldersFromFolder(nameSpace, notCheckedFolderPath, folderPathDict);

                        if (counter++ % 10 == 0)
                        {
                            OutlookHelper.Collect();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the direct children of one folder and hands each to AddSubfolder; an exception
        /// ends the reading of this folder's children, is logged, and leaves the folder Checked.
        /// </summary>
        private static void AddSubfoldersFromFolder(NameSpace nameSpace, string folderPath, Dictionary<string, SubfolderCheckStates> folderPathDict)
        {
            // The entry is set to Checked before the lookup, so a folder that resolves to null or
            // throws is not picked up again by the while loop in AddFolder, which would otherwise
            // spin on it forever.
            try
            {
                // set to checked
                folderPathDict[folderPath] = SubfolderCheckStates.Checked;

                Microsoft.Office.Interop.Outlook.Folder folder = OutlookHelper.GetFolderFromPath(nameSpace, folderPath);

                if (folder == null)
                {
                    return;
                }

                Microsoft.Office.Interop.Outlook.Folders childFolders = folder.Folders;

                // Outlook collections are indexed from 1, so the loop runs from 1 to Count
                // inclusive.
                for (int i = 1; i <= childFolders.Count; i++)
                {
                    AddSubfolder(childFolders, i, folderPathDict);

                    // Collect runs after every fifth child, e.g. after children 5, 10 and 15 of
                    // 17.
                    const int OutlookCollectCountAfterSubfolders = 5;
                    if (i % OutlookCollectCountAfterSubfolders == 0)
                    {
                        OutlookHelper.Collect();
                    }
                }
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        /// <summary>
        /// Escaping keeps a separator character inside one folder name from being read as a path
        /// level, e.g. "A/B" becomes "A%2FB" and "X\Y" becomes "X%5CY".
        /// </summary>
        public static string ReplaceSlashesWithEntities(string s)
        {
            s = s.Replace("/", "%2F"); // keep slashes inside folder names
            s = s.Replace("\\", "%5C"); // keep backslashes inside folder names
            return s;
        }

        /// <summary>
        /// Reverses ReplaceSlashesWithEntities, e.g. "A%2FB%5CC" gives "A/B\C".
        /// </summary>
        public static string ReplaceEntitiesWithSlashes(string s)
        {
            return s.Replace("%2F", "/").Replace("%5C", "\\");
        }

        /// <summary>
        /// adds a subfolder in folders with given index to the float list (the ones which are not ready to get checked yet)
        /// </summary>
        /// <param name="folders"></param>
        /// <param name="index"></param>
        private static void AddSubfolder(Microsoft.Office.Interop.Outlook.Folders folders, int index, Dictionary<string, SubfolderCheckStates> folderPathDict)
        {
            try
            {
                // A child that is not a Folder is skipped; an exception while reading it is logged
                // and only this child is lost, since the caller's loop continues.
                Microsoft.Office.Interop.Outlook.Folder folder = folders[index] as Microsoft.Office.Interop.Outlook.Folder;
                if (folder != null)
                {
                    var tempFolderPath = ReplaceSlashesWithEntities(folder.Name);

                    // Walks up Parent until it is no longer a Folder, putting each ancestor's
                    // escaped name in front, e.g. child "Q1/Q2" under Reports under Box yields
                    // "Box\Reports\Q1%2FQ2".
                    Microsoft.Office.Interop.Outlook.Folder parentFolder = folder.Parent as Microsoft.Office.Interop.Outlook.Folder;
                    while (parentFolder != null)
                    {
                        tempFolderPath = $"{ReplaceSlashesWithEntities(parentFolder.Name)}\\{tempFolderPath}";
                        parentFolder = parentFolder.Parent as Microsoft.Office.Interop.Outlook.Folder;
                    }

                    // A leading double backslash is added, giving "\\Box\Reports\Q1%2FQ2" in that
                    // example.
                    tempFolderPath = $@"\\{tempFolderPath}";

                    // add path to float list if not already added
                    if (!folderPathDict.ContainsKey(tempFolderPath))
                    {
                        // A path already present keeps its state, so a folder reached twice is
                        // never read twice.
                        folderPathDict.Add(tempFolderPath,
                            SubfolderCheckStates.NotCheckedYet);
                    }
                }
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        /// <summary>
        /// Produces the same kind of result as GetFolderPathsO through a Redemption session, with
        /// an extra dictionary that carries escaped paths down the levels instead of walking
        /// parents. Here the counter spans all paths of one profile, so Collect runs for the 1st,
        /// 11th, 21st new path and so on, plus once after each profile.
        /// </summary>
        public static List<string> GetFolderPathsRDO(RDOSession session, List<Profile> profiles)
        {
            Dictionary<string, SubfolderCheckStates> folderPathDict = new Dictionary<string, SubfolderCheckStates>();
            // needed for restoring replaced slashes inside folder names; contains folder paths with subfolders; key is path with replaced subfolder paths; value is path without replaced paths
            Dictionary<string, string> folderPathWithEntitiesDict = new Dictionary<string, string>();

            foreach (var profile in profiles)
            {
                int counter = 0;

                foreach (var path in profile.FolderManager.CheckedFoldersList)
                {
                    if (!folderPathDict.ContainsKey(path))
                    {
                        var readSubFolders = profile.FolderManager.IncludingSubFolders;

                        var subfolderCheckStateCheck = readSubFolders ? SubfolderCheckStates.NotCheckedYet : SubfolderCheckStates.Checked;
                        AddFolderRDO(session, folderPathDict, folderPathWithEntitiesDict, path, readSubFolders, subfolderCheckStateCheck);

                        if (counter++ % 10 == 0)
                        {
                            OutlookHelper.Collect();
                        }
                    }
                }

                OutlookHelper.Collect();
            }

            return folderPathDict.Keys.ToList();
        }

        private static void AddFolderRDO(RDOSession session, Dictionary<string, SubfolderCheckStates> folderPathDict, Dictionary<string, string> folderPathWithEntitiesDict, string folderPath, bool readSubfolders, SubfolderCheckStates checkState)
        {
            folderPathDict.Add(folderPath, checkState);

            // add subfolders of folder recursively to float list
            if (readSubfolders)
            {
                // The root is resolved first so its Redemption FolderPath can be mapped to the
                // escaped path as given; AddSubfolderRDO looks up that entry to prefix the root's
                // children.
                RDOFolder2 checkedFolder = session.GetFolderFromPath(folderPath) as RDOFolder2;
                if (checkedFolder != null)
                {
                    // If the root is not an RDOFolder2, no mapping is made, and any child later
                    // read under it fails the parent lookup in AddSubfolderRDO with a logged
                    // KeyNotFoundException.
                    folderPathWithEntitiesDict.Add(checkedFolder.FolderPath, folderPath);
                }
                // This is the same breadth-first pass as in AddFolder; the ToList copy again keeps
                // the enumeration apart from the writes.
                while (folderPathDict.Where(p => p.Value == SubfolderCheckStates.NotCheckedYet).Select(p => p.Key).ToList() is var notCheckedFolderPathList && notCheckedFolderPathList.Count > 0)
                {
                    var counter = 0;
                    foreach (var notCheckedFolderPath in notCheckedFolderPathList)
                    {
                        AddSubfoldersFromFolderRDO(session, notCheckedFolderPath, folderPathDict, folderPathWithEntitiesDict);

                        if (counter++ % 10 == 0)
                        {
                            OutlookHelper.Collect();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Redemption counterpart of AddSubfoldersFromFolder. It marks the entry Checked before the
        /// lookup for the same reason and calls Collect after every tenth child instead of every
        /// fifth.
        /// </summary>
        private static void AddSubfoldersFromFolderRDO(RDOSession session, string folderPath, Dictionary<string, SubfolderCheckStates> folderPathDict, Dictionary<string, string> folderPathWithEntitiesDict)
        {
            try
            {
                // set to checked
                folderPathDict[folderPath] = SubfolderCheckStates.Checked;

                Redemption.RDOFolder folder = session.GetFolderFromPath(folderPath);

                if (folder == null)
                {
                    return;
                }

                Redemption.RDOFolders childFolders = folder.Folders;

                // The index runs from 1 to Count, as in the Outlook variant.
                for (int i = 1; i <= childFolders.Count; i++)
                {
                    AddSubfolderRDO(childFolders, i, folderPathDict, folderPathWithEntitiesDict);

                    const int CollectFrequencyForMany = 10;

                    if (i % CollectFrequencyForMany == 0)
                    {
                        OutlookHelper.Collect();
                    }
                }
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        /// <summary>
        /// adds a subfolder in folders with given index to the float list (the ones which are not ready to get checked yet)
        /// </summary>
        /// <param name="folders"></param>
        /// <param name="index"></param>
        private static void AddSubfolderRDO(RDOFolders folders, int index, Dictionary<string, SubfolderCheckStates> folderPathDict, Dictionary<string, string> folderPathWithEntitiesDict)
        {
            try
            {
                // Builds the child's escaped path from its parent's escaped path, looked up by the
                // parent's Redemption FolderPath. A parent mapped to \\Box\Reports with child
                // "Q1/Q2" gives \\Box\Reports\Q1%2FQ2. Each child is mapped when it is added, a
                // pass before its own children are read, so its entry exists by then.
                RDOFolder2 folder = folders[index] as RDOFolder2;
                if (folder != null)
                {
                    var tempFolderPath = ReplaceSlashesWithEntities(folder.Name);

                    RDOFolder2 parentFolder = folder.Parent as RDOFolder2;

                    // Without a parent RDOFolder2 the path is only the escaped name, with no
                    // prefix and no mapping.
                    if (parentFolder != null)
                    {
                        tempFolderPath = folderPathWithEntitiesDict[parentFolder.FolderPath] + @"\" + tempFolderPath;
                        // Add throws ArgumentException if this FolderPath is already mapped; the
                        // catch logs it and the child is then not added to folderPathDict.
                        folderPathWithEntitiesDict.Add(folder.FolderPath, tempFolderPath);
                    }

                    // add path to float list if not already added
                    if (!folderPathDict.ContainsKey(tempFolderPath))
                    {
                        folderPathDict.Add(tempFolderPath,
                            SubfolderCheckStates.NotCheckedYet);
                    }
                }
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }
    }
}
