/*
 * Sends automatic replies to a processed email and writes the profile's reply settings into a CSV
 * export dictionary. SendReplies makes two passes over the same message ID. The first replies for
 * each processed item that carries a Reply notification for an incorrect attachment count. The
 * second replies once for each profile that has the success reply active and an item that finished
 * with at least one success and no error. Each reply goes through SendReply, which picks SMTP,
 * Redemption (RDO) or the Outlook object model and records Success or Error on the given
 * TaskDataNotify.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;
using CysaVik.Classes;
using CysaVik.Classes.CSV;
using static CysaVik.Classes.CSV.ColumnInfo;
using Microsoft.Office.Interop.Outlook;
using Redemption;

#endregion

namespace CysaVik
{
    public class AutoReplyManager : IAddValuesForCSVExport
    {
        #region Public Properties

        /// <summary>
        /// Exported under the AttachmentIsMissing notification type.
        /// </summary>
        public AutoReplyItem ReplyIfAttachmentIsMissing { get; set; } = new AutoReplyItem();
        /// <summary>
        /// Its Active flag decides which profiles take part in the attachment-count pass; its
        /// export overload takes no notification type.
        /// </summary>
        public AttachmentCountAutoReplyItem ReplyIfAttachmentCountDoesNotMatch { get; set; } = new AttachmentCountAutoReplyItem();
        /// <summary>
        /// Its Active flag selects the profiles visited by the success pass.
        /// </summary>
        public AutoReplyItem ReplyIfProcessingWasSuccessful { get; set; } = new AutoReplyItem();

        #endregion

        #region IAddValuesForCSVExport

        /// <summary>
        /// Each entry is keyed by a ProfileProperties value, and the two plain AutoReplyItem
        /// instances are told which notification type to key their values under.
        /// </summary>
        public void AddValuesForCSVExport(Dictionary<ProfileProperties, string> dictValues)
        {
            ReplyIfAttachmentIsMissing.AddValuesForCSVExport(dictValues, TaskDataNotify.NotificationTypes.AttachmentIsMissing);
            ReplyIfAttachmentCountDoesNotMatch.AddValuesForCSVExport(dictValues);
            ReplyIfProcessingWasSuccessful.AddValuesForCSVExport(dictValues, TaskDataNotify.NotificationTypes.Success);
        }

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Count-mismatch replies are always sent before success replies, and each sender looks the
        /// message up again by emailId.
        /// </summary>
        public static void SendReplies(string emailId, List<ProcessedItem> processedItems, List<Profile> profiles, TaskObjects taskObjects)
        {
            //ReplyIfAttachmentCountDoesNotMatch
            SendReplyIfAttachmentCountIsIncorrect(emailId, processedItems, profiles, taskObjects);

            //ReplyIfProcessingWasSuccessful
            SendReplyIfProcessingWasSuccessful(emailId, processedItems, profiles, taskObjects);
        }

        #endregion

        #region Private Static Methods

        private static void SendReplyIfAttachmentCountIsIncorrect(string emailId, List<ProcessedItem> processedItems, List<Profile> profiles, TaskObjects taskObjects)
        {
            // Counts replies so that OutlookHelper.Collect runs periodically: counter values 0, 10
            // and 20 trigger it, that is, after the 1st, 11th and 21st reply.
            var counter = 0;

            foreach (var processedItem in processedItems)
            {
                //Find taskdata with notification type AttachmentCountIsIncorrect
                var taskData = processedItem.DataListNotify.FirstOrDefault(a => a.Type == TaskDataNotify.Types.Reply && a.NotificationType == TaskDataNotify.NotificationTypes.AttachmentCountIsIncorrect);

                if (taskData == null) continue;
                
                //find profile
                var profile = profiles.FirstOrDefault(p => p.Id == processedItem.ProfileId && p.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Active);

                if (profile == null) continue;

                var autoReplyItem = profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch;

                // SendReply writes the outcome onto the notification taken from the item's own
                // list.
                SendReply(emailId, taskData, autoReplyItem, taskObjects);

                if (counter++ % 10 == 0)
                    OutlookHelper.Collect();
            }
        }
        private static void SendReplyIfProcessingWasSuccessful(string emailId, List<ProcessedItem> processedItems, List<Profile> profiles, TaskObjects taskObjects)
        {
            var counter = 0;

            foreach (var profile in profiles.Where(p => p.AutoReplyManager.ReplyIfProcessingWasSuccessful.Active))
            {
                // Takes the first item of this profile whose joined task data has no Error and at
                // least one Success, so an empty list never qualifies and a profile gets at most
                // one reply even when several items qualify.
                var processedItem = processedItems.FirstOrDefault(p =>
                    p.ProfileId == profile.Id
                    && p.GetTaskDataListJoined().All(t => t.ProcessStatus != TaskData.TaskProcessStatus.Error)
                    && p.GetTaskDataListJoined().Any(t => t.ProcessStatus == TaskData.TaskProcessStatus.Success)
                );

                if (processedItem == null) continue;

                var autoReplyItem = profile.AutoReplyManager.ReplyIfProcessingWasSuccessful;

                var taskData = new TaskDataNotify()
                {
                    Type = TaskDataNotify.Types.Reply,
                    NotificationType = TaskDataNotify.NotificationTypes.Success
                };

                // The notification is attached before sending, so the item keeps the Success or
                // Error status that SendReply sets on it.
                processedItem.AddTaskData(taskData);

                SendReply(emailId, taskData, autoReplyItem, taskObjects);

                if (counter++ % 10 == 0)
                    OutlookHelper.Collect();
            }
        }
        private static void SendReply(string emailId, TaskDataNotify taskData, AutoReplyItem autoReplyItem, TaskObjects taskObjects)
        {
            var success = false;
            try
            {
                // SMTP is used only when the reply is set to IXDEVODefaultAccount and the
                // notification options use the Custom account type; in every other case
                // UseRedemption chooses between RDO and the Outlook object model.
                if (autoReplyItem.Account == AutoReplyItem.Accounts.IXDEVODefaultAccount && Options.Instance.Notifications.AccountType == Classes.Options.OptionsNotifications.AccountTypes.Custom)
                {
                    SendReplyWithSMTP(emailId, autoReplyItem, taskObjects);
                }
                else if (Options.Instance.Outlook.UseRedemption)
                {
                    SendReplyWithRDO(emailId, autoReplyItem, taskObjects);
                }
                else
                {
                    SendReplyWithOutlook(emailId, autoReplyItem, taskObjects);
                }


                // Reached whenever the chosen sender returns without throwing, which includes the
                // senders returning early because the message was not found.
                success = true;
            }
            catch (System.Exception ex)
            {
                // The exception is stored and logged but not rethrown, so the loops in the calling
                // passes go on with the next reply.
                taskData.ErrorMessage = ex.Message;
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
            finally
            {
                taskData.ProcessStatus = success ? TaskData.TaskProcessStatus.Success : TaskData.TaskProcessStatus.Error;

            }
        }
        private static void SendReplyWithSMTP(string emailId, AutoReplyItem autoReplyItem, TaskObjects taskObjects)
        {
            RDOMail mail = null;
            
            try
            {
                // A failed lookup is swallowed and leaves mail null, which ends the method without
                // sending.
                mail = taskObjects.Session.GetMessageFromID(emailId);
            }
            catch { }

            if (mail == null) return;

            var text = GetMessageText(autoReplyItem, taskObjects);
            
            //Create new email
            var newMail = mail.Reply();

            var from = Options.Instance.Notifications.UserName;

            // Recipients is a COM collection, so index 1 is its first entry.
            var to = newMail.Recipients[1].SMTPAddress; //Reply to recipient (!!This is NOT the sender!! => important if the administrator (= inbox owner) sends a status request: the "Reply" address must go to the user)

            var subject = newMail.Subject;

            // The reply text is prepended to HTMLBody for HTML replies and to Body otherwise,
            // without the conversion done by GetHTMLText.
            var body = newMail.BodyFormat == (int)OlBodyFormat.olFormatHTML ? text + newMail.HTMLBody : text + newMail.Body;

            var m = new MailMessage(from, to, subject, body);

            m.IsBodyHtml = autoReplyItem.ForceHTMLFormat || newMail.BodyFormat == (int)OlBodyFormat.olFormatHTML;

            var smtpClient = Options.Instance.Notifications.GetSmtpClientFromOptionsNotifications();

            smtpClient.Send(m);

            ((IRDOMail)newMail).Delete();
        }
        /// <summary>
        /// With Custom business days, the time must be a valid processing time and today must not
        /// be a holiday; otherwise the global business-hours check decides. Text is used inside
        /// hours and TextOutsideBH outside them, and placeholders are filled from the current
        /// email.
        /// </summary>
        private static string GetMessageText(AutoReplyItem autoReplyItem, TaskObjects taskObjects)
        {
            var isWithinBusinessHours = autoReplyItem.BusinessDaySource == AutoReplyItem.BusinessDaySources.Custom
                ? autoReplyItem.BusinessDays.GetIsValidProcessingTime() && !Options.Instance.BusinessHours.GetTodayIsHoliday()
                : Options.Instance.BusinessHours.GetIsWithinBusinessHours();

            //text
            return PlaceholderReplacer.GetEmailPropertiesReplaced(isWithinBusinessHours ? autoReplyItem.Text : autoReplyItem.TextOutsideBH, taskObjects.EmailInfo.GetMailWrapper(), false, true);
        }
        private static void SendReplyWithRDO(string emailId, AutoReplyItem autoReplyItem, TaskObjects taskObjects)
        {
            RDOMail mail = null;
            
            try
            {
                mail = taskObjects.Session.GetMessageFromID(emailId);
            }
            catch { }

            if (mail == null) return;

            // When HTML is forced but the original is not HTML, the whole reply is handed to the
            // Outlook path, which switches the original's format before replying.
            if (autoReplyItem.ForceHTMLFormat && mail.BodyFormat != (int)OlBodyFormat.olFormatHTML)
            {
                SendReplyWithOutlook(emailId, autoReplyItem, taskObjects);
                return;
            }

            var text = GetMessageText(autoReplyItem, taskObjects);

            //Create new email
            var newMail = mail.Reply();
            
            // An HTML reply with a non-blank body gets the text inserted by GetHTMLText; otherwise
            // the reply falls through to the plain-text handling.
            if (newMail.BodyFormat == (int)OlBodyFormat.olFormatHTML && !string.IsNullOrWhiteSpace(newMail.HTMLBody))
            {
                newMail.HTMLBody = GetHTMLText(text, newMail.HTMLBody);
            }
            else
            {
                //Force HTML Format
                if (autoReplyItem.ForceHTMLFormat)
                {
                    newMail.BodyFormat = (int)OlBodyFormat.olFormatHTML;
                    newMail.HTMLBody = GetHTMLText(text, newMail.HTMLBody);
                }

                // The quoted body is already decoded text; the reply is marked as UTF-8 so the
                // combined text is sent consistently.
                newMail.Body = text + newMail.Body;
                newMail.InternetCodepage = Encoding.UTF8.CodePage;
            }

            // Errors while choosing the account are logged, and the reply is still sent from the
            // default account.
            try
            {
                //use account from recipient list
                if (autoReplyItem.Account == AutoReplyItem.Accounts.RecipientsAccount && taskObjects.EmailInfo.Recipients.Any())
                {
                    // Only the first recipient of the processed email is matched against the
                    // configured accounts.
                    var emailAddress = taskObjects.EmailInfo.Recipients.First().Address;
                    var account = GetAccountForEmailAddress(taskObjects.Session, emailAddress);
                    if (account != null)
                    {
                        newMail.Account = account;
                    }
                }
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            //Send reply
            newMail.Send();
        }
        private static void SendReplyWithOutlook(string emailId, AutoReplyItem autoReplyItem, TaskObjects taskObjects)
        {
            MailItem mail = null;
            
            try
            {
                // The as cast yields null for items that are not MailItem, so those are skipped
                // like missing ones.
                mail = taskObjects.OutlookApplication.Session.GetItemFromID(emailId) as MailItem;
            }
            catch { }

            if (mail == null) return;

            var text = GetMessageText(autoReplyItem, taskObjects);

            // The format of the original is changed before Reply is called, so the change is in
            // place when the reply is built.
            if (autoReplyItem.ForceHTMLFormat && mail.BodyFormat != OlBodyFormat.olFormatHTML)
            {
                mail.BodyFormat = OlBodyFormat.olFormatHTML;
            }
            
            //Create new email
            var newMail = mail.Reply();
            newMail.Close(OlInspectorClose.olDiscard);


            if (newMail.BodyFormat == OlBodyFormat.olFormatHTML && !string.IsNullOrWhiteSpace(newMail.HTMLBody))
            {
                newMail.HTMLBody = GetHTMLText(text, newMail.HTMLBody);
            }
            else
            {
                //Force HTML Format
                if (autoReplyItem.ForceHTMLFormat)
                {
                    newMail.HTMLBody = GetHTMLText(text, newMail.HTMLBody);
                }

                newMail.Body = text + newMail.Body;
            }

            try
            {
                //use account from recipient list
                if (autoReplyItem.Account == AutoReplyItem.Accounts.RecipientsAccount && taskObjects.EmailInfo.Recipients.Any())
                {
                    var emailAddress = taskObjects.EmailInfo.Recipients.First().Address;
                    var account = GetAccountForEmailAddress(taskObjects.OutlookApplication, emailAddress);
                    if (account != null)
                    {
                        // The Outlook path assigns SendUsingAccount, while the RDO path assigns
                        // Account.
                        newMail.SendUsingAccount = account;
                    }
                }
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }

            //send the reply without a security signature
            if (autoReplyItem.SendUnsigned)
            {
                try
                {
                    // Runs only when SendUnsigned is set; if the property write throws, the reply
                    // is sent anyway.
                    newMail.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003", 0);
                }
                catch { } //not important
            }

            //Send reply
            newMail.Send();

            // Runs after Send on the original mail and saves it; any failure is swallowed.
            if (autoReplyItem.RemoveRepliedStatus)
            {
                //when email is unpacked, it still has the "replied" flag. This shouldn't be the case
                try
                {
                    mail.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10800003", -1);
                    mail.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10810003", 0);
                    mail.Save();
                }
                catch
                {
                } //not important
            }
        }

        /// <summary>
        /// Example: text "Hi" + NewLine + "You" becomes "&lt;p&gt;Hi&lt;br /&gt;You&lt;/p&gt;", and
        /// for the body "&lt;html&gt;&lt;body class=x&gt;Q&lt;/body&gt;&lt;/html&gt;" it is
        /// inserted right after "&lt;body class=x&gt;".
        /// </summary>
        private static string GetHTMLText(string text, string htmlBody)
        {
            var newText = text;

            // A null body is treated as empty, so the result is just the converted text.
            if (string.IsNullOrEmpty(htmlBody))
                htmlBody = "";

            //If auto reply text is no HTML, convert it

            if (!text.Contains("<"))
            {
                newText = "<p>" + text.Replace(Environment.NewLine, "<br />") + "</p>";
            }

            //If html code, add new text to body, otherwise to the end
            if (htmlBody.Contains("<body"))
            {
                var bodyPos = htmlBody.IndexOf("<body");
                // Searches for the '>' that closes the opening body tag; if none is found, the
                // text is placed before the whole body instead.
                var endPos = htmlBody.IndexOf(">", bodyPos + 1);
                if (endPos == -1)
                    newText += htmlBody;
                else
                {
                    newText = htmlBody.Insert(endPos + 1, newText);
                }
            }
            else
            {
                // Without a body tag, the text is placed before the whole HTML.
                newText += htmlBody;
            }

            return newText;
        }

        /// <summary>
        ///     searches and returns an account for a given e-mail address
        /// </summary>
        /// <param name="application"></param>
        /// <param name="smtpAddress"></param>
        /// <returns></returns>
        private static Account GetAccountForEmailAddress(Application application, string smtpAddress)
        {
            // Returns the first account whose SmtpAddress equals the address by exact,
            // case-sensitive comparison, or null when none matches.
            foreach (Account account in application.Session.Accounts)
                if (account.SmtpAddress == smtpAddress)
                    return account;

            return null;
        }

        /// <summary>
        /// The RDO overload compares against each account's CurrentUser SMTP address and returns
        /// the first match, or null.
        /// </summary>
        private static RDOAccount GetAccountForEmailAddress(RDOSession session, string smtpAddress)
        {
            foreach (RDOAccount account in session.Accounts)
                if (account.CurrentUser.SMTPAddress == smtpAddress)
                    return account;
            return null;
        }

        #endregion
    }
}
