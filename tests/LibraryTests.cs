/*
 * Exercises the library classes directly, without a mailbox: CSV import and export of profiles,
 * mail filters, the file-name preview, the profile list, report items, PDF password removal and
 * the scheduling of missed reports. The constructor resets the test environment and deletes the
 * stored profile list, so each test starts with no profiles. Tests that import or add profiles
 * save them and read them back through Profiles.Load, so each checks what reached the file rather
 * than what is held in memory. Temporary CSV and PDF files are written under TestEnvironment.Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CysaVik;
using CysaVik.Classes;
using CysaVik.Classes.CSV;
using Xunit;

namespace Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one; deleting the
        /// profile file is what makes exact counts such as 2, 55 or 56 hold.
        /// </summary>
        public LibraryTests()
        {
            TestEnvironment.Init();
            File.Delete(AppData.GetAppDataPath(Profiles.cFileName));
        }

        /// <summary>
        /// What the main application does with a CSV file: the caption row names the profile
        /// property of each column.
        /// </summary>
        private static List<ColumnInfo> ReadColumns(string csv)
        {
            // A fresh random name per call keeps the CSV files of different calls and tests apart.
            string path = Path.Combine(TestEnvironment.Root, Guid.NewGuid() + ".csv");
            File.WriteAllText(path, csv);
            // Captions are switched off here so that the caption row comes back as rows[0] and can
            // be parsed below. Every caption must be the exact name of a ProfileProperties member,
            // or Enum.Parse throws.
            var rows = Importer.ReadFromCSVFile(new CSVSettings { FileName = path, FirstRowContainsCaptions = false });
            // One ColumnInfo per caption; its Values are that column's cells from the following
            // rows, so data row k sits at index k of every list. For example,
            // "GeneralName;FilterSubject\nX;a" gives two columns holding "X" and "a".
            return rows[0].Select((caption, i) => new ColumnInfo
            {
                Property = (ColumnInfo.ProfileProperties)Enum.Parse(typeof(ColumnInfo.ProfileProperties), caption),
                Values = rows.Skip(1).Select(r => r[i]).ToList()
            }).ToList();
        }

        [Fact]
        public void ImportedProfilesAreSavedAndARowWithABadValueIsRefused()
        {
            // The fixed date passed here comes back as CreationTime of the imported profile, as
            // checked further down.
            var importer = new Importer(new DateTime(2026, 12, 1));
            // Semicolon-separated cells. The second row leaves the fixed path empty but has the
            // attachment save off, so it is accepted, and its subject holds two alternatives
            // joined by the <OR> operator.
            importer.AddProfiles(ReadColumns(
                "GeneralName;FilterSubject;FolderMonitoredFolders;TaskSaveAttachmentsActive;TaskSaveAttachmentsStorageFixedPath\n" +
                "Invoices;Invoice;\\\\Mailbox\\Inbox;1;/tmp/invoices\n" +
                "Orders;Order<OR>PO;\\\\Mailbox\\Inbox;0;\n"));
            importer.Save();

            var profiles = Profiles.Load();
            // The names are sorted before the comparison, so the order in which the profiles were
            // stored doesn't matter.
            Assert.Equal(new[] { "Invoices", "Orders" }, profiles.List.Select(p => p.Name).OrderBy(n => n).ToArray());
            var invoices = profiles.List.Single(p => p.Name == "Invoices");
            Assert.Equal("Invoice", invoices.Filter.Subject);
            Assert.True(invoices.TaskSaveAttachments.Active);
            Assert.Equal("/tmp/invoices", invoices.TaskSaveAttachments.StorageManager.FixedPath);
            Assert.Equal(new DateTime(2026, 12, 1), invoices.CreationTime);

            // An active attachment save without a directory stops the whole import.
            var refused = new Importer(DateTime.Today);
            // The "Bad" row has the save switched on and a path of a single space. One message box
            // appears and not even the "Good" row is stored, so the count stays at the two
            // profiles of the first import.
            refused.AddProfiles(ReadColumns("GeneralName;TaskSaveAttachmentsActive;TaskSaveAttachmentsStorageFixedPath\nBad;1; \nGood;0;\n"));
            // CloseMessageBoxes runs the action, closes the boxes it raises and returns their
            // messages, so the test doesn't block on a dialog.
            var messages = TestEnvironment.CloseMessageBoxes(refused.Save);
            Assert.Single(messages);
            Assert.Equal(2, Profiles.Load().List.Count);

            // A filter with an unknown operator in angle brackets is refused too.
            var badFilter = new Importer(DateTime.Today);
            // "<NOT>" is not an operator the filter knows, so the whole import is refused with one
            // message and the count stays at 2.
            badFilter.AddProfiles(ReadColumns("GeneralName;FilterSubject\nX;a<NOT>b\n"));
            Assert.Single(TestEnvironment.CloseMessageBoxes(badFilter.Save));
            Assert.Equal(2, Profiles.Load().List.Count);

            // A file that a spreadsheet still holds open is read all the same.
            string held = Path.Combine(TestEnvironment.Root, Guid.NewGuid() + ".csv");
            File.WriteAllText(held, "GeneralName\nHeld\n");
            List<string[]> rows = null;
            // Holding a ReadWrite handle that shares ReadWrite mimics a spreadsheet keeping the
            // file open; the read must still succeed without a message box.
            using (new FileStream(held, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                Assert.Empty(TestEnvironment.CloseMessageBoxes(() => rows = Importer.ReadFromCSVFile(new CSVSettings { FileName = held })));
            // With the default settings only the data row comes back, so the caption row is not
            // part of the result.
            Assert.Equal("Held", Assert.Single(rows)[0]);
        }

        [Fact]
        public void CSVExportHoldsTheValuesThatDifferFromANewProfileAndImportsBack()
        {
            // Only values that differ from a new Profile are exported; Active set to false is such
            // a difference and shows up as "0".
            var profile = new Profile { Name = "Export", Active = false };
            profile.Filter.Subject = "Invoice";
            profile.Filter.AttachmentCount.Operator = AttachmentCountFilter.ComparisonOperators.GreaterThan;
            profile.Filter.AttachmentCount.Value1 = 1;
            profile.TaskSaveEmails.PDFOptions.EmbedEmail = true;
            profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.Text = "Thanks";

            // The result maps each ProfileProperties member to its text, with booleans written as
            // "0" or "1".
            var values = profile.GetValuesForCSVExport();

            Assert.Equal("Export", values[ColumnInfo.ProfileProperties.GeneralName]);
            Assert.Equal("0", values[ColumnInfo.ProfileProperties.GeneralActive]);
            Assert.Equal("Invoice", values[ColumnInfo.ProfileProperties.FilterSubject]);
            Assert.Equal("1", values[ColumnInfo.ProfileProperties.TaskSaveEmailsPDFEmbedEmail]);
            Assert.Equal("Thanks", values[ColumnInfo.ProfileProperties.AutoReplyOnSuccessText]);
            // The sender name keeps its default, so it has no entry at all.
            Assert.False(values.ContainsKey(ColumnInfo.ProfileProperties.FilterSenderName));

            var importer = new Importer(DateTime.Today);
            // Each exported pair becomes a column with one value, the same shape ReadColumns
            // builds, so the round trip needs no file.
            importer.AddProfiles(values.Select(v => new ColumnInfo { Property = v.Key, Values = new List<string> { v.Value } }).ToList());
            importer.Save();
            // Single holds because the constructor emptied the profile list.
            var imported = Profiles.Load().List.Single();
            Assert.False(imported.Active);
            Assert.Equal(AttachmentCountFilter.ComparisonOperators.GreaterThan, imported.Filter.AttachmentCount.Operator);
            Assert.True(imported.TaskSaveEmails.PDFOptions.EmbedEmail);
            Assert.Equal("Thanks", imported.AutoReplyManager.ReplyIfProcessingWasSuccessful.Text);
        }

        [Fact]
        public void TheFileNamePreviewReplacesThePlaceholders()
        {
            var storageManager = new StorageManager(StorageManager.StorageObjectType.Attachment);

            // The preview fills the patterns with the sample attachment name and the sample
            // subject passed in; no angle-bracket placeholder may be left over.
            string preview = storageManager.GetTestPath(Task.Types.SaveAttachment, "/tmp/out", "<Subject>", "<FileName>_<SenderName>", ".pdf", "invoice.pdf", "Invoice 42");

            Assert.DoesNotContain("<", preview);
            Assert.Contains("Invoice 42", preview);
            Assert.Contains("invoice_", preview);
            // Spaces are removed before the check, so a space before the extension doesn't fail
            // it.
            Assert.EndsWith(".pdf", preview.Replace(" ", ""));

            // A second regex block fills its own groups; a block without its end marker, as while typing, runs to the end.
            preview = storageManager.GetTestPath(Task.Types.SaveAttachment, "/tmp/out", @"<RegexSubject>(\d)(\d)<RegexEnd>$R1G1\<RegexSubject>(\d)<RegexEnd>$R2G1", "<FileName>", ".pdf", "invoice.pdf", "Invoice 42");
            Assert.Contains(@"4\4", preview);
            Assert.DoesNotContain("$R2G1", preview);
            // This block has no <RegexEnd>; the literal folders in front of it must still appear
            // in the preview.
            preview = storageManager.GetTestPath(Task.Types.SaveAttachment, "/tmp/out", @"Archive\Invoices\<RegexSubject>(\d+)", "<FileName>", ".pdf", "invoice.pdf", "Invoice 42");
            Assert.Contains("Invoices", preview);
        }

        [Fact]
        public void AProfileFilterAcceptsAndRefusesAMail()
        {
            // Built in memory, so the filter is checked without a mailbox.
            var emailInfo = new EmailInfo
            {
                Subject = "Invoice 42",
                Body = "Please pay",
                CurrentEmailFolderPath = "\\\\Mailbox\\Inbox",
                ReceivedDate = new DateTime(2026, 12, 7),
                Attachments = new List<string> { "invoice.pdf" }
            };
            emailInfo.Sender.Address = "alice@example.com";
            emailInfo.Recipients.Add(new EmailInfo.AdressInfo { Name = "Bob", Address = "bob@example.com" });

            // "invoice" matches "Invoice 42" regardless of case, the sender address matches a part
            // of the address, and no recipient is named "Carol". Each of the following filters
            // sets one condition that this mail fails.
            var filter = new Filter { Subject = "invoice<OR>order", SenderAddress = "@example.com", RecipientNameDNC = "Carol" };
            Assert.True(filter.IsValidMail(emailInfo));

            // The subject contains "42", so the ...DNC property refuses the mail.
            Assert.False(new Filter { SubjectDNC = "42" }.IsValidMail(emailInfo));
            // <AND> needs both words; the subject holds only one of them.
            Assert.False(new Filter { Subject = "invoice<AND>order" }.IsValidMail(emailInfo));
            Assert.False(new Filter { RecipientAddress = "carol@" }.IsValidMail(emailInfo));
            Assert.False(new Filter { EmailPath = "Archive" }.IsValidMail(emailInfo));
            // With leading and trailing spaces evaluated, " Invoice " must appear with its leading
            // space, which the subject doesn't have.
            Assert.False(new Filter { Subject = " Invoice ", EvaluateLeadingAndTrailingSpaces = true }.IsValidMail(emailInfo));
            var byCount = new Filter();
            byCount.AttachmentCount.Operator = AttachmentCountFilter.ComparisonOperators.GreaterThan;
            byCount.AttachmentCount.Value1 = 1;
            // The mail has one attachment, which is not greater than 1.
            Assert.False(byCount.IsValidMail(emailInfo));
            var byDate = new Filter();
            byDate.Date.Operator = DateFilter.ComparisonOperators.Between;
            // A range whose first and last day both equal the received date still accepts the
            // mail; moving both to the next day refuses it.
            byDate.Date.DateFrom = byDate.Date.DateTo = new DateTime(2026, 12, 7);
            Assert.True(byDate.IsValidMail(emailInfo));
            byDate.Date.DateFrom = byDate.Date.DateTo = new DateTime(2026, 12, 8);
            Assert.False(byDate.IsValidMail(emailInfo));
            var byReadStatus = new Filter();
            byReadStatus.EmailReadStatus.StatusType = EmailReadStatusFilter.StatusTypes.Read;
            // The mail built here doesn't count as read, so a filter for read mails refuses it.
            Assert.False(byReadStatus.IsValidMail(emailInfo));
        }

        [Fact]
        public void ProfilesAreAddedCopiedDeletedAndTheUnlicensedEditionKeepsThemAll()
        {
            // Starts empty, because the constructor deleted the file.
            var profiles = Profiles.Load();
            for (int i = 0; i < 55; i++)
                profiles.Add(new Profile { Name = "P" + i });
            profiles.Save();

            profiles = Profiles.Load();
            Assert.Equal(55, profiles.List.Count);
            // Each added profile gets its own Id, and the Ids survive the save and load.
            Assert.Equal(55, profiles.List.Select(p => p.Id).Distinct().Count());

            var source = profiles.List.First(p => p.Name == "P1");
            // A copy of a copy is still numbered from the base name: copying "P1 - Kopie (1)"
            // gives "(2)", not a nested suffix.
            var first = profiles.AddCopy(source);
            var second = profiles.AddCopy(first);
            Assert.Equal("P1 - " + SharedGlobalStrings.Kopie + " (1)", first.Name);
            Assert.Equal("P1 - " + SharedGlobalStrings.Kopie + " (2)", second.Name);
            Assert.NotEqual(source.Id, first.Id);

            // 55 profiles plus 2 copies, minus the deleted source, leaves 56 after reloading.
            profiles.Delete(source);
            profiles.Save();
            var names = Profiles.Load().List.Select(p => p.Name).ToList();
            Assert.Equal(56, names.Count);
            Assert.DoesNotContain("P1", names);
        }

        [Fact]
        public void ReportItemsAreReadFromTheStoredMailsOfThePeriod()
        {
            var emailInfo = new EmailInfo { EmailId = "report-1", Subject = "Invoice", CurrentEmailFolderPath = "\\\\Mailbox\\Inbox" };
            var processedItem = new ProcessedItem { ProcessedDate = new DateTime(2026, 12, 7, 10, 0, 0), ProfileName = "Invoices" };
            processedItem.AddTaskData(new TaskDataSaveAttachments { FullPath = "/tmp/out/invoice.pdf", OriginalAttachmentName = "invoice.pdf", ProcessStatus = TaskData.TaskProcessStatus.Success });
            emailInfo.ProcessedItems.Add(processedItem);
            // AddOrUpdate puts the mail into the shared store, and Flush writes it out so that the
            // report, which reads the stored mails, can find it.
            EmailInfos.Instance.AddOrUpdate(emailInfo);
            // An item whose only task is a further processing was processed all the same.
            var furtherProcessed = new EmailInfo { EmailId = "report-2", Subject = "Run", CurrentEmailFolderPath = "\\\\Mailbox\\Inbox" };
            // This item has no profile name and only a further-processing task, yet it must still
            // appear in the report.
            furtherProcessed.ProcessedItems.Add(new ProcessedItem { ProcessedDate = new DateTime(2026, 12, 7, 11, 0, 0) });
            furtherProcessed.ProcessedItems[0].AddTaskData(new TaskDataFurtherProcess { FullPath = "/tmp/out/run.pdf", ProcessStatus = TaskData.TaskProcessStatus.Success });
            EmailInfos.Instance.AddOrUpdate(furtherProcessed);
            EmailInfos.Instance.Flush();

            // The period runs from the 7th to the 8th with status Success; the item processed at
            // 10:00 on the 7th falls inside it.
            var items = new ReportItems(new DateTime(2026, 12, 7), new DateTime(2026, 12, 8), TaskData.TaskProcessStatus.Success).Items;
            var item = Assert.Single(items, i => i.EmailInfo.EmailId == "report-1");
            Assert.Equal("Invoices", item.ProfileName);
            Assert.Contains("/tmp/out/invoice.pdf", item.StoredAttachments);
            // Ordinary processing is reported with the Regulär processing type.
            Assert.Equal(SharedGlobalStrings.Regulär, item.ProcessingType);
            Assert.Contains(items, i => i.EmailInfo.EmailId == "report-2");

            // The same mail is left out for the following day and for status Error.
            Assert.DoesNotContain(new ReportItems(new DateTime(2026, 12, 8), new DateTime(2026, 12, 9), TaskData.TaskProcessStatus.Success).Items, i => i.EmailInfo.EmailId == "report-1");
            Assert.DoesNotContain(new ReportItems(new DateTime(2026, 12, 7), new DateTime(2026, 12, 8), TaskData.TaskProcessStatus.Error).Items, i => i.EmailInfo.EmailId == "report-1");
        }

        [Fact]
        public void RemovingTheProtectionOfAPDFWritesItWithoutPassword()
        {
            string path = Path.Combine(TestEnvironment.Root, Guid.NewGuid() + ".pdf");
            // PdfSharp writes a one-page document protected by a user password.
            using (var pdf = new PdfSharp.Pdf.PdfDocument())
            {
                pdf.AddPage();
                pdf.SecuritySettings.UserPassword = "secret";
                pdf.Save(path);
            }
            // The manager takes the password in the encrypted form GetPasswordEncrypted produces
            // and rewrites the file at the same path.
            new PDFProtectionManager { DocumentPassword = PDFProtectionManager.GetPasswordEncrypted("secret") }.RemoveProtection(path);
            // A second library opens the bytes without any password; a page count of 1 shows the
            // content survived.
            Assert.Equal(1, Patagames.Pdf.Net.PdfDocument.Load(File.ReadAllBytes(path)).Pages.Count);
        }

        [Fact]
        public void AMissedMonthlyReportIsCaughtUpForItsOwnMonth()
        {
            // Monthly sending on day 31, with each report covering the previous month.
            var reportOptions = new CysaVik.Classes.Options.OptionsReport
            {
                SendReport = true,
                Interval = CysaVik.Classes.Options.OptionsReport.Intervals.Month,
                IntervalDayOfMonth = 31,
                Period = CysaVik.Classes.Options.OptionsReport.Periods.PreviousMonth
            };
            // With the last send three months back, at least one monthly report was missed. If
            // today falls in month 5, the last send was in month 2 and the first catch-up must
            // start on day 1 of month 3.
            ReportHelper.WriteLastSentTime(DateTime.Today.AddMonths(-3));
            var catchUp = new ReportHelper(reportOptions).GetAutoGeneratedReportsToSend().First();
            var missedMonth = DateTime.Today.AddMonths(-2);
            Assert.Equal(new DateTime(missedMonth.Year, missedMonth.Month, 1), catchUp.DateFrom);
        }
    }
}
