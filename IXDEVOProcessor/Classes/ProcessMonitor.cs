using System.Collections.Generic;
using CysaVik;
using Word = Microsoft.Office.Interop.Word;

namespace IXDEVOProcessor.Classes
{
    /// <summary>
    /// Keeps the Word instances the processors start, so they can all be quit when processing is
    /// over or the program exits.
    /// </summary>
    internal static class ProcessMonitor
    {
        private static readonly List<Word.Application> _wordApplications = new List<Word.Application>();

        /// <summary>
        /// A new, invisible Word instance, or null when Word cannot be started (the error is logged).
        /// </summary>
        public static Word.Application GetNewWordApplication()
        {
            try
            {
                Word.Application wordApplication = new Word.Application();
                wordApplication.Visible = false;
                lock (_wordApplications) _wordApplications.Add(wordApplication);
                return wordApplication;
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                return null;
            }
        }

        /// <summary>
        /// Quits every Word instance started here without saving; one that is already gone is skipped.
        /// </summary>
        public static void ExitWord()
        {
            lock (_wordApplications)
            {
                foreach (Word.Application wordApplication in _wordApplications)
                {
                    try
                    {
                        object saveChanges = Word.WdSaveOptions.wdDoNotSaveChanges;
                        object missing = System.Type.Missing;
                        wordApplication.Quit(ref saveChanges, ref missing, ref missing);
                    }
                    catch { }
                }
                _wordApplications.Clear();
            }
        }
    }
}
