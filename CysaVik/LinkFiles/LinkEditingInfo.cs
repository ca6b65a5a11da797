using System;
using System.Collections.Generic;

namespace CysaVik.LinkFiles
{
    /// <summary>
    /// What the link editor does and what it found, kept in the app data folder: the main
    /// application writes the settings and starts the editor; the editor writes back one status
    /// info per mail with link files (.attlnk attachments whose UTF-8 content is the full path of
    /// the extracted file). A link whose target starts with OldPath is changed to start with
    /// NewPath, for example after the storage folder was moved.
    /// </summary>
    public class LinkEditingInfo
    {
        public const string cFileName = "LinkEditingInfo.json";
        public const string cLinkFileExtension = ".attlnk";

        /// <summary>
        /// Outlook folders to walk; empty walks the folders of all profiles.
        /// </summary>
        public List<string> FolderPaths { get; set; } = new List<string>();
        public bool IncludingSubFolders { get; set; }
        public string OldPath { get; set; } = "";
        public string NewPath { get; set; } = "";
        /// <summary>
        /// Only checks the links and reports them as they would be after editing; no mail changes.
        /// </summary>
        public bool Preview { get; set; } = true;
        public List<LinkEditingStatusInfo> StatusInfos { get; set; } = new List<LinkEditingStatusInfo>();

        public static LinkEditingInfo Load()
        {
            new Serializer(AppData.GetAppDataPath(cFileName)).Load(out LinkEditingInfo linkEditingInfo);
            return linkEditingInfo ?? new LinkEditingInfo();
        }

        public void Save()
        {
            new Serializer(AppData.GetAppDataPath(cFileName)).Save(this);
        }

        /// <summary>
        /// The profiles whose folders are walked: a stand-in profile for FolderPaths, else all.
        /// </summary>
        public List<Profile> GetProfilesOfFolders()
        {
            if (FolderPaths.Count == 0)
                return Profiles.Load().List;
            return new List<Profile> { new Profile { FolderManager = new FolderManager { CheckedFoldersList = FolderPaths, IncludingSubFolders = IncludingSubFolders } } };
        }

        public static bool GetIsLinkFile(string fileName)
        {
            return (fileName ?? "").EndsWith(cLinkFileExtension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive prefix match on whole path segments, so "C:\A" changes "C:\A\x.pdf"
        /// but not "C:\AB\x.pdf". Without OldPath the link stays as it is.
        /// </summary>
        public string GetEditedPath(string linkPath)
        {
            var oldPath = (OldPath ?? "").TrimEnd('\\', '/');
            if (oldPath.Length == 0 || !linkPath.StartsWith(oldPath, StringComparison.OrdinalIgnoreCase))
                return linkPath;
            var rest = linkPath.Substring(oldPath.Length);
            if (rest.Length > 0 && rest[0] != '\\' && rest[0] != '/')
                return linkPath;
            return (NewPath ?? "").TrimEnd('\\', '/') + rest;
        }
    }
}
