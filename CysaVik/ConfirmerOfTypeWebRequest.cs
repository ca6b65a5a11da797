/*
 * Confirms a task by requesting the email's confirmation link with WebRequest, sending the current
 * Windows user's default credentials, and checking the response body for the profile's required
 * text. Confirm applies the profile's mail and attachment filters and stores the objects in fields
 * for DoConfirm. DoConfirm runs synchronously and writes the status, link and error message to the
 * shared task data, which Confirm then reads.
 */
using CysaVik.Classes;
using System;
using System.IO;
using System.Net;

namespace CysaVik
{
    /// <summary>
    /// Performs the confirmation on a webrequest.
    /// </summary>
    public class ConfirmerOfTypeWebRequest
    {
        private TaskObjects _taskObjects;
        private TaskDataConfirm _taskData;

        /// <summary>
        /// Confirms the specified task objects with a webrequest and the task data.
        /// </summary>
        /// <param name="taskObjects">The task objects.</param>
        /// <param name="taskData">The task data.</param>
        /// <param name="allowNullAttachment">if set to <c>true</c>allow null attachment</param>
        /// <returns>Trueif confirmation was successful.</returns>
        public bool Confirm(TaskObjects taskObjects, TaskDataConfirm taskData, bool allowNullAttachment = false)
        {
            _taskObjects = taskObjects;
            _taskData = taskData;

            // The mail filter decides first. The attachment filter then uses the Redemption
            // objects when an EMailRDO exists, otherwise the Outlook mail and attachment.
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
                // Confirmation with WebClient
                DoConfirm();
            }
            else
            {
                taskData.ProcessStatus = TaskData.TaskProcessStatus.NoMatch;
            }

            OutlookHelper.Collect();

            // True only when DoConfirm found the required text in the response.
            return (taskData.ProcessStatus == TaskData.TaskProcessStatus.Success);
        }

        /// <summary>
        /// Kickoff the confirm process.
        /// </summary>
        private void DoConfirm()
        {
            // Error is the default; only a response containing the required text changes it to
            // Success.
            _taskData.ProcessStatus = TaskData.TaskProcessStatus.Error;

            // Becomes true only after a response body was read. A missing link or an exception
            // leaves it false; the final message is then "Timeout" unless one was set.
            var completed = false;
            try
            {
                if (ConfirmerHelper.TryGetLink(_taskObjects, out string url, out bool isHtml))
                {
                    _taskData.Link = url;
                    var request = WebRequest.Create(url);
                    request.Credentials = CredentialCache.DefaultCredentials;
                    // GetResponse blocks until the server answers. An HTTP error status raises a
                    // WebException, and a non-HTTP response fails the cast; the catch turns both
                    // into the error message.
                    var response = (HttpWebResponse)request.GetResponse();
                    var dataStream = response.GetResponseStream();
                    var reader = new StreamReader(dataStream);

                    // Case-sensitive substring test on the whole body. Example with required text
                    // "done": a body "Task done." succeeds, while "Done." fails.
                    if (reader.ReadToEnd().Contains(_taskObjects.Profile.TaskConfirm.MandatoryPartOfResult))
                    {
                        _taskData.ProcessStatus = TaskData.TaskProcessStatus.Success;
                    }
                    else
                    {
                        _taskData.ErrorMessage = SharedGlobalStrings.AngegebenerBegriffNichtImTextDerErgebnisseite;
                    }
                    completed = true;

                    // These Close calls run only when nothing threw before them.
                    reader.Close();
                    dataStream.Close();
                    response.Close();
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

            if (!completed && string.IsNullOrEmpty(_taskData.ErrorMessage))
                _taskData.ErrorMessage = @"Timeout";
        }
    }

}
