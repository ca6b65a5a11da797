using System;
using System.IO;
using CysaVik.Classes.Options;

namespace CysaVik
{
    /// <summary>
    /// File dates follow Options.Processing.FileDateToUse: with ReceiptDate a written file (or
    /// folder) carries the mail's received date, otherwise the current date stays.
    /// </summary>
    public static class FileHelper
    {
        private static bool GetUseReceiptDate(DateTime receivedDate)
        {
            return Options.Instance.Processing.FileDateToUse == OptionsProcessing.FileDates.ReceiptDate && receivedDate != DateTime.MinValue;
        }

        public static void SetFileDate(string path, DateTime receivedDate)
        {
            if (GetUseReceiptDate(receivedDate) && File.Exists(path))
            {
                File.SetCreationTime(path, receivedDate);
                File.SetLastWriteTime(path, receivedDate);
            }
        }

        public static void SetFolderDate(string path, DateTime receivedDate)
        {
            if (GetUseReceiptDate(receivedDate) && Directory.Exists(path))
            {
                Directory.SetCreationTime(path, receivedDate);
                Directory.SetLastWriteTime(path, receivedDate);
            }
        }

        /// <summary>
        /// Moves a file written in the working folder to its target, replacing a file of that name.
        /// </summary>
        public static void MoveTempFile(string tempPath, string targetPath, DateTime receivedDate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            File.Copy(tempPath, targetPath, true);
            File.Delete(tempPath);
            SetFileDate(targetPath, receivedDate);
        }
    }
}
