/*
 * Sends a finished report file as an attachment, with an HTML body, to the report recipients set
 * in the options. SendReport uses the Redemption session or the Outlook object model, depending on
 * UseRedemption, when the report account is Standard. It does the same when the report account is
 * not Standard but the notification account type is. Otherwise it sends over SMTP with the
 * notification settings. Each transport reads the recipient list itself, returns without sending
 * when the list is blank, and logs any exception instead of rethrowing, so SendReport returns
 * normally whether or not mail went out.
 */
using System;
using System.IO;
using Redemption;

namespace CysaVik.Classes
{
    public class ReportSender
    {
        public void SendReport(string fullPath, string htmlText, Microsoft.Office.Interop.Outlook.Application outlookApplication, Redemption.RDOSession rdoSession)
        {
            // This outer catch covers failures while reading the options, since each send method
            // already catches its own errors.
            try {
                if (CysaVik.Options.Instance.Report.Account == CysaVik.Classes.Options.OptionsReport.Accounts.Standard) {
                    if (CysaVik.Options.Instance.Outlook.UseRedemption) {
                        SendMailViaRDO(fullPath, htmlText, rdoSession);
                    }
                    else {
                        SendMailViaOutlook(fullPath, htmlText, outlookApplication);
                    }
                }
                else {
                    if (CysaVik.Options.Instance.Notifications.AccountType == CysaVik.Classes.Options.OptionsNotifications.AccountTypes.Standard) {
                        if (CysaVik.Options.Instance.Outlook.UseRedemption) {
                            SendMailViaRDO(fullPath, htmlText, rdoSession);
                        }
                        else {
                            SendMailViaOutlook(fullPath, htmlText, outlookApplication);
                        }
                    }
                    else {
                        SendMailViaSmtp(fullPath, htmlText);
                    }
                }
            }
            catch (Exception exc) {
                ErrorLog.Instance.Add(new ErrorLogItem(exc, ""));
            }
        }

        private void SendMailViaSmtp(string fullPath, string htmlText)
        {
            string recipients = CysaVik.Options.Instance.Report.Recipients;
            if (string.IsNullOrWhiteSpace(recipients)) {
                return;
            }
            try {
                // The notification user name is the sender address. The recipient string goes to
                // MailMessage unchanged, and MailMessage expects multiple addresses separated by
                // commas.
                string sendFrom = CysaVik.Options.Instance.Notifications.UserName;
                string sendTo = recipients;
                string subject = "IXDEVO " + SharedGlobalStrings.Bericht;
                string message = htmlText;
                var mailMessage = new System.Net.Mail.MailMessage(sendFrom, sendTo, subject, message);
                // The file is attached as application/octet-stream under its bare file name, so
                // the local directory does not appear in the attachment name.
                var contentType = new System.Net.Mime.ContentType {
                    MediaType = System.Net.Mime.MediaTypeNames.Application.Octet,
                    Name = Path.GetFileName(fullPath)
                };
                mailMessage.Attachments.Add(new System.Net.Mail.Attachment(fullPath, contentType));
                mailMessage.IsBodyHtml = true;
                CysaVik.Options.Instance.Notifications.GetSmtpClientFromOptionsNotifications().Send(mailMessage);
            }
            catch (Exception exc) {
                ErrorLog.Instance.Add(new ErrorLogItem(exc, ""));
            }
        }

        private void SendMailViaOutlook(string fullPath, string htmlText, Microsoft.Office.Interop.Outlook.Application outlookApplication)
        {
            string recipients = CysaVik.Options.Instance.Report.Recipients;
            if (string.IsNullOrWhiteSpace(recipients)) {
                return;
            }
            try {
                Microsoft.Office.Interop.Outlook.MailItem mail = outlookApplication.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
                // Commas in the configured list become semicolons, the separator the Outlook To
                // field uses. This lets one comma-separated setting serve both this path and SMTP.
                mail.To = recipients.Replace(',', ';');
                mail.Subject = "IXDEVO " + SharedGlobalStrings.Bericht;
                mail.HTMLBody = htmlText;
                mail.Attachments.Add(fullPath, Type.Missing, Type.Missing, Type.Missing);
                // This property write is wrapped on its own, so a failure there is ignored and the
                // mail is still sent.
                try {
                    mail.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003", 0);
                }
                catch {
                }
                mail.Send();
            }
            catch (Exception exc) {
                ErrorLog.Instance.Add(new ErrorLogItem(exc, ""));
            }
        }

        private static void SendMailViaRDO(string fullPath, string htmlText, RDOSession rdoSession)
        {
            string recipients = CysaVik.Options.Instance.Report.Recipients;
            if (string.IsNullOrWhiteSpace(recipients)) {
                return;
            }
            try {
                // The new message is created in the items of the session's default inbox folder
                // and then sent from there.
                var folder = rdoSession.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                var mail = folder.Items.Add("IPM.Note");
                mail.To = recipients.Replace(',', ';');
                mail.Subject = "IXDEVO " + SharedGlobalStrings.Bericht;
                mail.HTMLBody = htmlText;
                mail.Attachments.Add(fullPath, Type.Missing, Type.Missing, Type.Missing);
                mail.Send();
            }
            catch (Exception exc) {
                ErrorLog.Instance.Add(new ErrorLogItem(exc, ""));
            }
        }
    }
}
