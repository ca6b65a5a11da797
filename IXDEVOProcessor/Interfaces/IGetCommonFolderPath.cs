using System.Collections.Generic;
using CysaVik;

namespace IXDEVOProcessor.Interfaces
{
    /// <summary>
    /// The attachment sets of one mail (Outlook or Redemption) give the folder that all its
    /// attachments are saved to when a storage manager saves all attachments together.
    /// </summary>
    public interface IGetCommonFolderPath
    {
        string GetCommonFolderPath(Profile profile, StorageManager storageManager, EmailInfo topLevelEmailInfo,
            Dictionary<string, List<byte[]>> attachmentContentByName, out string errorMessage);
    }
}
