/*
 * Confirms a task by opening the email's confirmation link in a Windows Forms WebBrowser and
 * checking the loaded page for the profile's required text. Confirm first applies the profile's
 * mail and attachment filters and stores the objects in fields that DoConfirm and the
 * DocumentCompleted handler both read. DoConfirm starts navigation, then pumps the message loop
 * until the handler sets _completed or 19 seconds pass. The handler records success or an error
 * message on the shared task data, and Confirm reads the outcome back from taskData.ProcessStatus.
 */
using System;
using System.Windows;
using CysaVik.Classes;
using System.Windows.Forms;

namespace CysaVik
{
    /// <summary>
    /// Proceeds confirmation by using a webbrowser.
    /// </summary>
    public class ConfirmerOfTypeBrowser
    {
        /// <summary>
        /// Lock object for the write to _completed in the DocumentCompleted handler.
        /// </summary>
        private readonly object _criticalSection = new object();

        /// <summary>
        /// Set by the handler once a document has finished loading; DoConfirm polls it to end its
        /// wait loop.
        /// </summary>
        private bool _completed;

        private TaskObjects _taskObjects;
        private TaskDataConfirm _taskData;

        /// <summary>
        /// Confirms the specified task objects using a web browser and task data.
        /// </summary>
        /// <param name="taskObjects">The task objects.</param>
        /// <param name="taskData">The task data.</param>
        /// <param name="allowNullAttachment">if set to <c>true</c> allow null attachment.</param>
        /// <returns>True if confirmation was successful</returns>
        public bool Confirm(TaskObjects taskObjects, TaskDataConfirm taskData, bool allowNullAttachment = false)
        {
            _taskObjects = taskObjects;
            _taskData = taskData;

            // The attachment check runs only after the mail passes. The Redemption overload is
            // used whenever an EMailRDO exists; otherwise the Outlook mail and attachment are
            // checked.
            var isValid = taskObjects.Profile.Filter.IsValidMail(taskObjects.EmailInfo);
            if (isValid)
            {
                if (taskObjects.EMailRDO != null)
                {
                    isValid &= taskObjects.Profile.Filter.IsValidAttachment(
                        taskObjects.AttachmentRDO,
                        taskObjects.Profile.EmbeddedMessageHandling,
                        allowNullAttachment);
                }
                else
                {
                    isValid &= taskObjects.Profile.Filter.IsValidAttachment(
                        taskObjects.EMail,
                        taskObjects.Attachment,
                        taskObjects.Profile.EmbeddedMessageHandling,
                        allowNullAttachment);
                }
            }

            if (isValid)
            {
                // Confirmation with WebBrowser
                DoConfirm();
            }
            else
            {
                taskData.ProcessStatus = TaskData.TaskProcessStatus.NoMatch;
            }

            OutlookHelper.Collect();

            // True only when the DocumentCompleted handler set Success. A filter miss leaves
            // NoMatch; a missing link, an exception, a missing required text or a timeout leaves
            // Error.
            return (taskData.ProcessStatus == TaskData.TaskProcessStatus.Success);
        }

        /// <summary>
        /// Do the confirm.
        /// </summary>
        private void DoConfirm()
        {
            // Starts as Error, so every path except the handler's success ends with a failure
            // status.
            _taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;

            WebBrowser webBrowser = null;

            try
            {
                webBrowser = new WebBrowser();
                webBrowser.Stop();
                webBrowser.ScriptErrorsSuppressed = true;
                // The handler is attached before Navigate is called, so the completion of the
                // first document is not missed.
                webBrowser.DocumentCompleted += webBrowser_DocumentCompleted;

                if (ConfirmerHelper.TryGetLink(_taskObjects, out string url, out bool isHtml))
                {
                    _taskData.Link = url;
                    webBrowser.Navigate(url);
                }
                else if (!isHtml)
                {
                    _taskData.ErrorMessage = SharedGlobalStrings.EmailEnthältKeinenHTMLQuelltext;
                }
                else
                {
                    _taskData.ErrorMessage = SharedGlobalStrings.EmailEnthältKeinenPassendenLink;
                }
            }
            catch (Exception ex)
            {
                _taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
            }

            var startTime = DateTime.Now;
            // WebBrowser events arrive through the message loop, so DoEvents is pumped here. The
            // loop ends when the handler sets _completed or after 19 seconds. When no navigation
            // was started it runs the full 19 seconds.
            while (!_completed && (DateTime.Now - startTime).TotalSeconds < 19)
            {
                System.Windows.Forms.Application.DoEvents();
            }

            if (webBrowser != null)
            {
                try
                {
                    // Errors while stopping or disposing are swallowed, so they cannot overwrite
                    // the status or message already set.
                    webBrowser.Stop();
                    webBrowser.Dispose();
                }
                catch
                {
                    
                }
            }

            // "Timeout" is written only when no other message exists, so a missing-link, exception
            // or page-text message is kept.
            if (!_completed && string.IsNullOrEmpty(_taskData.ErrorMessage))
                _taskData.ErrorMessage = @"Timeout";
        }

        private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (sender is WebBrowser webBrowser)
            {
                // A null DocumentText is treated as empty. If the page lacks the required text,
                // status stays Error and a message is set. The first event that reaches the lock
                // ends DoConfirm's wait.
                if ((webBrowser.DocumentText ?? "").Contains(_taskObjects.Profile.TaskConfirm.MandatoryPartOfResult))
                {
                    _taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                }
                else
                {
                    _taskData.ErrorMessage = SharedGlobalStrings.AngegebenerBegriffNichtImTextDerErgebnisseite;
                }
            }

            lock (_criticalSection)
            {
                _completed = true;
            }
        }
    }
}
