/*
 * Builds an HTML report of processed e-mails for a date range, writes it to a file and, when
 * asked, mails it. GenerateReport first renders the page with GetHtmlText, which fetches report
 * items once for each status in a fixed order. It then emits an overview table of counts followed
 * by one detail table for each status that has items, with GetDetails folding each item's task
 * categories into one cell. The file is written before the output target is checked, so an
 * e-mailed report also leaves a file behind. Sending is handed to ReportSender with an Outlook
 * application and an optional Redemption session, either created on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Redemption;

namespace CysaVik.Classes
{
    /// <summary>
    /// Builds the report of a period from the stored EmailInfos.
    /// </summary>
    public class ReportGenerator
    {
        public enum Periods
        {
            FromTo
        }

        public const string cReportFolderName = "Reports";

        /// <summary>
        /// The class holds no instance state, so this shared instance serves only as the entry
        /// point.
        /// </summary>
        public static ReportGenerator Instance { get; } = new ReportGenerator();

        /// <summary>
        /// Order of the sections in the report: errors first.
        /// </summary>
        static readonly TaskData.TaskProcessStatus[] _statusses =
        {
            TaskData.TaskProcessStatus.Error,
            TaskData.TaskProcessStatus.NotOverwritten,
            TaskData.TaskProcessStatus.Success,
            TaskData.TaskProcessStatus.NoMatch
        };

        /// <summary>
        /// Writes the report as an HTML file into the report folder of the working directory and,
        /// for the Email target, sends it. Without an Outlook application (IPC command) a new one
        /// is created, and a Redemption session is attached to it when Redemption is used.
        /// </summary>
        public void GenerateReport(ReportSettings settings, Microsoft.Office.Interop.Outlook.Application outlookApp, RDOSession session)
        {
            // Without settings nothing is rendered and no file is written.
            if (settings == null)
                return;

            var htmlText = GetHtmlText(settings);
            var fullPath = GetReportPath(settings);
            // UTF-8 matches the charset declared in the page's meta tag; WriteAllText replaces an
            // earlier report with the same file name.
            File.WriteAllText(fullPath, htmlText, Encoding.UTF8);

            if (settings.OutputTarget != ReportSettings.OutputTargets.Email)
                return;

            if (outlookApp == null)
                outlookApp = new Microsoft.Office.Interop.Outlook.Application();
            // A session is created only when the caller passed none and the options ask for
            // Redemption; otherwise a null session is passed on as it is.
            if (session == null && CysaVik.Options.Instance.Outlook.UseRedemption)
            {
                session = RedemptionLoader.new_RDOSession();
                // Sharing Outlook's MAPI object makes the Redemption session use the profile
                // Outlook is already logged on to, without a separate logon.
                session.MAPIOBJECT = outlookApp.Session.MAPIOBJECT;
            }
            new ReportSender().SendReport(fullPath, htmlText, outlookApp, session);
        }

        private static string GetReportPath(ReportSettings settings)
        {
            // The folder is created on every call; CreateDirectory does nothing when it already
            // exists.
            var folder = Path.Combine(AppData.GetTempDirectory(), cReportFolderName);
            Directory.CreateDirectory(folder);
            // Only the day part of each date goes into the name, so two reports with the same from
            // and to days but different times share one file.
            return Path.Combine(folder, $"IXDEVO {SharedGlobalStrings.Bericht} {settings.DateFrom:yyyy-MM-dd} - {settings.DateTo:yyyy-MM-dd}.html");
        }

        private static string Encode(string text)
        {
            // Encoding comes first so the inserted <br> tags are not escaped themselves: "a<b"
            // followed by a line feed and "c" becomes "a&lt;b<br>c".
            return WebUtility.HtmlEncode(text ?? "").Replace("\n", "<br>");
        }

        private static string GetHtmlText(ReportSettings settings)
        {
            // Each status's items are fetched once here and reused for both the overview counts
            // and the detail tables, so the two always agree.
            var reportItemsByStatus = _statusses.ToDictionary(s => s, s => new ReportItems(settings.DateFrom, settings.DateTo, s).Items);
            var title = "IXDEVO " + SharedGlobalStrings.Bericht;
            var sb = new StringBuilder();
            sb.Append("<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"><title>").Append(Encode(title)).Append("</title>");
            sb.Append("<style>body{font-family:Calibri,Arial,sans-serif;font-size:10pt}table{border-collapse:collapse}td,th{border:1px solid #999;padding:3px;vertical-align:top;text-align:left}</style></head><body>");
            sb.Append("<h1>").Append(Encode(title)).Append("</h1>");
            sb.Append("<p>").Append(Encode(SharedGlobalStrings.Zeitraum)).Append(": ").Append(Encode(settings.DateFrom.ToString())).Append(" - ").Append(Encode(settings.DateTo.ToString())).Append("</p>");

            sb.Append("<h2>").Append(Encode(SharedGlobalStrings.Übersicht)).Append("</h2><table><tr><th>").Append(Encode(SharedGlobalStrings.Status)).Append("</th><th>").Append(Encode(SharedGlobalStrings.Verarbeitet)).Append("</th></tr>");
            // Every status gets an overview row, including those with a count of 0.
            foreach (var status in _statusses)
                sb.Append("<tr><td>").Append(Encode(TaskData.GetProcessStatusText(status))).Append("</td><td>").Append(reportItemsByStatus[status].Count).Append("</td></tr>");
            sb.Append("</table>");

            // Statuses without items get no section but keep their row with 0 in the overview.
            foreach (var status in _statusses.Where(s => reportItemsByStatus[s].Any()))
            {
                sb.Append("<h2>").Append(Encode(SharedGlobalStrings.NachrichtenMitStatus + " \"" + TaskData.GetProcessStatusText(status) + "\"")).Append("</h2><table><tr>");
                foreach (var header in new[] { SharedGlobalStrings.Verarbeitet, SharedGlobalStrings.Empfangen, SharedGlobalStrings.Profil, SharedGlobalStrings.Verarbeitungstyp,
                    SharedGlobalStrings.Absendername, SharedGlobalStrings.Absenderadresse, SharedGlobalStrings.Betreff, SharedGlobalStrings.Details })
                    sb.Append("<th>").Append(Encode(header)).Append("</th>");
                sb.Append("</tr>");
                foreach (var item in reportItemsByStatus[status])
                {
                    sb.Append("<tr>");
                    // Values must stay in the same order as the headers above; a null Sender makes
                    // name and address null, which Encode writes as empty cells.
                    foreach (var value in new[] { item.ProcessedDate.ToString(), item.EmailInfo.ReceivedDate.ToString(), item.ProfileName, item.ProcessingType,
                        item.EmailInfo.Sender?.Name, item.EmailInfo.Sender?.Address, item.EmailInfo.Subject, GetDetails(item) })
                        sb.Append("<td>").Append(Encode(value)).Append("</td>");
                    sb.Append("</tr>");
                }
                sb.Append("</table>");
            }

            sb.Append("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// The non-empty task categories of an entry, each as "label:" followed by its lines.
        /// </summary>
        private static string GetDetails(ReportItem item)
        {
            var details = new List<(string Label, string Value)>
            {
                (SharedGlobalStrings.GespeicherteAnhänge, item.StoredAttachments),
                (SharedGlobalStrings.GedruckteAnhänge, item.PrintedAttachments),
                (SharedGlobalStrings.ErsetzteAnhänge, item.ReplacedAttachments),
                (SharedGlobalStrings.WeiterverarbeiteteAnhänge, item.FurtherProcessedAttachments),
                (SharedGlobalStrings.GespeicherteNachrichten, item.StoredEmails),
                (SharedGlobalStrings.GedruckteNachrichten, item.PrintedEmails),
                (SharedGlobalStrings.AngeklickteLinks, item.ClickedLinks),
                (SharedGlobalStrings.WeiterverarbeiteteNachrichten, item.FurtherProcessedEmails),
                (SharedGlobalStrings.UmgeleiteteNachrichten, item.RedirectedEmails),
                (SharedGlobalStrings.WeitergeleiteteNachrichten, item.ForwardedEmails),
                (SharedGlobalStrings.VerschobeneNachrichten, item.MovedEmails),
                (SharedGlobalStrings.ErstellteKopien, item.CopiedEmails),
                (SharedGlobalStrings.AutomatischeAntwortErfolgreicheVerarbeitung, item.AutoRepliedEmailsSuccessfulProcessing),
                (SharedGlobalStrings.AutomatischeAntwortFehlendeAnhänge, item.AutoRepliedEmailsMissingAttachment),
                (SharedGlobalStrings.Benachrichtigungen, item.Notifications),
                (SharedGlobalStrings.FehlgeschlageneEntschlüsselungen, item.FailedDecryption)
            };
            // Empty categories are dropped and the rest are separated by a blank line, e.g. two
            // filled categories give "label:\nvalue\n\nlabel:\nvalue", which Encode later turns
            // into <br> tags.
            return string.Join("\n\n", details.Where(d => !string.IsNullOrEmpty(d.Value)).Select(d => d.Label + ":\n" + d.Value));
        }
    }
}
