/*
 * Forms the base for jobs that walk a list of Outlook mail folders. The constructor obtains an
 * Outlook application, attaches a Redemption session to Outlook's MAPI session and loads
 * LinkEditingInfo. Process first counts the emails in every folder through the subclass, publishes
 * that total through IPCData, then hands each folder to the subclass's ProcessFolder and saves the
 * editing info at the end. A subclass must fill _folderPaths before Process is called.
 */
using Redemption;
using Patagames.Pdf.Net;
using Patagames.Pdf.Net.Objects;
using System;
using System.Collections.Generic;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.IO;
using FlexCel.Pdf;
using FlexCel.Core;
using System.Runtime.InteropServices;

namespace CysaVik.LinkFiles
{
    public abstract class LinkEditor
    {
        protected Outlook.NameSpace _nameSpace;
        protected RDOSession _session;
        protected LinkEditingInfo _editingInfo;
        /// <summary>
        /// Read by both GetTotalEmailCount and Process, so it must be assigned before Process runs.
        /// </summary>
        protected List<String> _folderPaths;
        protected LinkEditorRDO _linkFileManagerRDO;
        protected int _totalCount;
        protected IPCData _ipcData;
        /** Value which is increased by 1 for each processed item to display the progress. */
        protected int _progressValue = 1;
        protected bool _preview = true;

        protected abstract void ProcessFolder(String folderPath);
        protected abstract int GetFolderEmailCount(String folderPath);

        /// <summary>
        /// Initializes the Outlook and Redemption sessions and loads the editing info.
        /// </summary>
        public LinkEditor(IPCData ipcData)
        {
            _ipcData = ipcData;
            Outlook.Application outlook = GetOutlookApplication();
            // Returning here leaves _nameSpace, _session and _editingInfo null.
            if (outlook == null)
                return;

            try
            {
                _nameSpace = outlook.GetNamespace("MAPI");
                _session = RedemptionLoader.new_RDOSession();
                // Handing over Outlook's MAPIOBJECT makes the RDO session reuse Outlook's
                // logged-on MAPI session instead of logging on again.
                _session.MAPIOBJECT = outlook.Session.MAPIOBJECT;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            // Still runs after a failure in the block above, so editing info can be loaded with
            // _session unset.
            _editingInfo = LinkEditingInfo.Load();
        }


        /// <summary>
        /// Processes the specified folders.
        /// </summary>
        public void Process()
        {
            // All folders are counted before any is processed, so the total is known before the
            // progress counting starts.
            _totalCount = GetTotalEmailCount();
            try
            {
                // Any failure while publishing the total is swallowed, and processing continues.
                _ipcData.PostProcessTotalCount = _totalCount;
            }
            catch { }

            foreach (var folder in _folderPaths)
            {
                // Cancellation is checked only between folders. A cancelled run returns before the
                // Save call below.
                if (_ipcData.CancelPostProcessing)
                    return;
                ProcessFolder(folder);
                OutlookHelper.Collect();
            }

            _editingInfo.Save();
        }


        private int GetTotalEmailCount()
        {
            var result = 0;
            var count = 0;
            foreach (var folder in _folderPaths)
            {
                result += GetFolderEmailCount(folder);
                // Because of the post-increment, collection runs before the 1st, 11th, 21st folder
                // and so on (count 0, 10, 20).
                if (count++ % 10 == 0)
                    OutlookHelper.Collect();
            }

            return result;
        }

        private static Outlook.Application GetOutlookApplication()
        {
            Outlook.Application processOutlook = null;
            try
            {
                if (Options.Instance.Outlook.UseOwnOutlookInstance)
                {
                    processOutlook = new Outlook.Application();
                }
                else
                {
                    processOutlook = new Outlook.Application();
                }
            }
            catch (Exception ex)
            {
                // Exceptions with this one HResult are not logged. In every failure case the
                // method returns null.
                if (ex.HResult != -2147221021)
                    ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
            return processOutlook;
        }

        /// <summary>
        /// Gets the temporary directory, creating it if necessary.
        /// </summary>
        /// <returns>The path of the temporary directory</returns>
        protected static String GetTempPath()
        {
            // Fixed subfolder of the user's temp directory. CreateDirectory succeeds when the
            // folder already exists, and the path is returned even if creating it failed.
            var result = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "-OAE-");
            try
            {
                Directory.CreateDirectory(result);
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            return result;
        }
    }
}
