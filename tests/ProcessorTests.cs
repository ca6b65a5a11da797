/*
 * Runs the command-line jobs end to end: each test saves profiles, writes mails as .eml files
 * under Store, where Store/Inbox is read as the folder \\Mailbox\Inbox, and then runs the watcher
 * and the processor the way the main form does. A first run only learns each folder; mails added
 * afterwards are new and are processed on the next run. Results are checked in the files under
 * Out, in the mails moved within Store, in the replies and notifications written to Store/Sent
 * Items, and in the records kept by EmailInfos. The constructor empties Store and Out and deletes
 * the stored profile, folder, mail and catch-up files, so every test starts from unseen folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CysaVik;
using CysaVik.Classes;
using IXDEVOProcessor;
using IXDEVOProcessor.Classes;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The command-line jobs, through the classes frmMain runs for them, on the mailbox stand-in.
    /// </summary>
    public class ProcessorTests
    {
        /// <summary>
        /// Root of the mail folders; each subfolder is a mailbox folder.
        /// </summary>
        private static readonly string Store = Path.Combine(TestEnvironment.Root, "store");
        private static readonly string Out = Path.Combine(TestEnvironment.Root, "out");

        public ProcessorTests()
        {
            TestEnvironment.Init();
            foreach (var dir in new[] { Store, Out })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            Directory.CreateDirectory(Path.Combine(Store, "Inbox"));
            // Without these files every folder is new again, so each test's first run only reads
            // its folders in full.
            foreach (var file in new[] { Profiles.cFileName, FullyReadFolders.cFileName, EmailInfos.cFileName, CatchUpInfo.cFileName })
                File.Delete(AppData.GetAppDataPath(file));
            // Deleting the file leaves the shared instance's items in memory, so they are cleared
            // as well.
            EmailInfos.Instance.Items.Clear();
            // Redemption is off by default; the theory below turns it on for one of its runs.
            Options.Instance.Outlook.UseRedemption = false;
        }

        private static void AddMail(string name, string subject, DateTime date, string folder = "Inbox", string extraPart = "")
        {
            // The name is used as the file name and in the Message-ID, and tests later find the
            // mail by it as EmailId. The doc.txt attachment holds "<subject>: 100 EUR", and
            // extraPart is inserted before the closing boundary, so extra parts join the same
            // multipart body.
            File.WriteAllText(Path.Combine(Store, folder, name + ".eml"),
                "From: Alice <alice@example.com>\r\nTo: Bob <bob@example.com>\r\nSubject: " + subject + "\r\n" +
                "Date: " + date.ToString("R") + "\r\nMessage-ID: <" + name + "@example.com>\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\nContent-Type: text/plain; charset=iso-8859-1\r\n" +
                "Content-Transfer-Encoding: quoted-printable\r\n\r\nPlease find it attached. Gr=FC=DFe\r\n--b1\r\nContent-Type: application/octet-stream; name=\"doc.txt\"\r\n" +
                "Content-Disposition: attachment; filename=\"doc.txt\"\r\n\r\n" + subject + ": 100 EUR\r\n" + extraPart + "--b1--\r\n");
        }

        /// <summary>A MIME part that attaches the file, base64 encoded.</summary>
        private static string AttachmentPart(string fileName, byte[] content) =>
            "--b1\r\nContent-Type: application/octet-stream; name=\"" + fileName + "\"\r\nContent-Disposition: attachment; filename=\"" + fileName +
            "\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(content, Base64FormattingOptions.InsertLineBreaks) + "\r\n";

        /// <summary>A ZIP archive of the entries, given as name, content, name, content, ...</summary>
        private static byte[] Zip(params string[] entries)
        {
            using (var stream = new MemoryStream())
            {
                using (var archive = new Ionic.Zip.ZipFile())
                {
                    // The entries come in name-and-content pairs, so i advances by 2.
                    for (var i = 0; i < entries.Length; i += 2)
                        archive.AddEntry(entries[i], entries[i + 1]);
                    archive.Save(stream);
                }
                // Read only after the archive is disposed, once it has saved its data into the
                // stream.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The directory where the printer named "PDF" writes its jobs.
        /// </summary>
        private static readonly string PrintedDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        /// <summary>The number of print jobs the printer "PDF" has written (CUPS-PDF: ~/PDF), once it stops growing.</summary>
        private static int PrintedCount(int atLeast)
        {
            // Polls for at most 60 × 500 ms, 30 seconds, until the count reaches atLeast, then
            // returns the count as it stands, so an equality check catches both too few and too
            // many jobs. With atLeast 0 it returns at once.
            Func<int> count = () => Directory.Exists(PrintedDir) ? Directory.GetFiles(PrintedDir, "*.pdf").Length : 0;
            for (var i = 0; i < 60 && count() < atLeast; i++)
                System.Threading.Thread.Sleep(500);
            return count();
        }

        private static Profile SaveAttachmentsProfile(string subject)
        {
            var profile = new Profile { Name = subject };
            profile.FolderManager.CheckedFoldersList.Add("\\\\Mailbox\\Inbox");
            profile.Filter.Subject = subject;
            profile.TaskSaveAttachments.Active = true;
            profile.TaskSaveAttachments.StorageManager.FixedPath = Out;
            profile.TaskSaveAttachments.StorageManager.Subfolders = "<SenderName>";
            profile.TaskSaveAttachments.StorageManager.Filename = "<Subject>_<FileName>";
            return profile;
        }

        private static void SaveProfiles(params Profile[] list)
        {
            // A new list replaces the stored one. The profiles get their Ids in the order they are
            // added here, which is why a later test can pick them by the Ids 2 and 3.
            var profiles = new Profiles();
            foreach (var profile in list)
                profiles.Add(profile);
            profiles.Save();
        }

        /// <summary>
        /// frmMain's RunOnce: the watcher, then the processor on what it found.
        /// </summary>
        private static List<ReceivedItem> RunOnce()
        {
            var outlookApp = new Application();
            RDOSession session = RedemptionLoader.new_RDOSession();
            // The Redemption session shares Outlook's MAPI object; it is assigned again before the
            // processor runs.
            session.MAPIOBJECT = outlookApp.Session.MAPIOBJECT;
            // Returns the mails that are new since the folders were last read; the processor only
            // runs when there are any.
            var newItems = new Watcher(session, null, true).CheckForNewEmails(outlookApp, Watcher.InspectionScopes.Full, true);
            session.MAPIOBJECT = outlookApp.Session.MAPIOBJECT;
            if (newItems.Any())
                new Processor(outlookApp, session, session, null, newItems, true).ProcessItems();
            return newItems;
        }

        /// <summary>
        /// Paths relative to the folder, sorted, so they can be compared as arrays; a missing
        /// folder gives an empty array.
        /// </summary>
        private static string[] FilesIn(string folder) => Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1)).OrderBy(f => f).ToArray()
            : new string[0];

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RunOnceProcessesANewMailAndASecondRunProcessesNothingNew(bool useRedemption)
        {
            // The theory runs once without and once with Redemption.
            Options.Instance.Outlook.UseRedemption = useRedemption;
            var profile = SaveAttachmentsProfile("Invoice");
            profile.TaskSaveEmails.Active = true;
            profile.TaskSaveEmails.FileType = TaskSaveEmails.FileTypes.olMSG;
            profile.TaskSaveEmails.StorageManager.FixedPath = Path.Combine(Out, "mails");
            profile.TaskSaveEmails.StorageManager.Filename = "<Subject>";
            profile.EmailManager.MoveEmail = true;
            // After success the mail moves to the Done subfolder of the inbox and is not processed
            // again there.
            profile.EmailManager.MoveDestination = "\\\\Mailbox\\Inbox\\Done";
            profile.EmailManager.MoveNoReprocessing = true;
            profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.Active = true;
            profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.Text = "Thank you, we got it.";
            // A second profile on the same subject saves the mail as PDF into the same folder and
            // prints the message and its attachments on "PDF".
            var pdfAndPrint = new Profile { Name = "Invoice PDF" };
            pdfAndPrint.FolderManager.CheckedFoldersList.Add("\\\\Mailbox\\Inbox");
            pdfAndPrint.Filter.Subject = "Invoice";
            pdfAndPrint.TaskSaveEmails.Active = true;
            pdfAndPrint.TaskSaveEmails.FileType = TaskSaveEmails.FileTypes.olPdf;
            pdfAndPrint.TaskSaveEmails.StorageManager.FixedPath = Path.Combine(Out, "mails");
            pdfAndPrint.TaskSaveEmails.StorageManager.Filename = "<Subject>";
            pdfAndPrint.TaskPrint.Active = true;
            pdfAndPrint.TaskPrint.PrintMessage = true;
            pdfAndPrint.TaskPrint.MessagePrintSettings.PrinterName = "PDF";
            pdfAndPrint.TaskPrint.PrintAttachments = true;
            pdfAndPrint.TaskPrint.AttachmentPrintSettings.PrinterName = "PDF";
            // No filter, but the archive folder is watched together with its subfolders.
            var archive = new Profile { Name = "Yearly" };
            archive.FolderManager.CheckedFoldersList.Add("\\\\Mailbox\\Archive");
            archive.FolderManager.IncludingSubFolders = true;
            // Prints only pages 2 to 3 of the message and of the attachments.
            var pages = new Profile { Name = "Invoice pages" };
            pages.FolderManager.CheckedFoldersList.Add("\\\\Mailbox\\Inbox");
            pages.Filter.Subject = "Invoice";
            pages.TaskPrint.Active = pages.TaskPrint.PrintMessage = pages.TaskPrint.PrintAttachments = true;
            foreach (var settings in new[] { pages.TaskPrint.MessagePrintSettings, pages.TaskPrint.AttachmentPrintSettings })
            {
                settings.PrinterName = "PDF";
                settings.PageRange = new PageRange { Range = PageRange.Ranges.SomePages, FromPage = 2, ToPage = 3, ToPageRelation = PageRange.Relations.RelativeToTheBeginning };
            }
            SaveProfiles(profile, pdfAndPrint, pages, SaveAttachmentsProfile("Order"), archive);
            // Present before the first run, so it becomes known without being processed.
            AddMail("old", "Invoice 1", new DateTime(2026, 12, 1));
            Directory.CreateDirectory(Path.Combine(Store, "Inbox", "Sub"));
            Directory.CreateDirectory(Path.Combine(Store, "Archive", "2026"));

            // A folder seen for the first time is read in full: its mails become known, not processed.
            Assert.Empty(RunOnce());
            Assert.Empty(FilesIn(Out));
            // Only the profile that asks for subfolders has them watched.
            Assert.Equal(new[] { "\\\\Mailbox\\Archive", "\\\\Mailbox\\Archive\\2026", "\\\\Mailbox\\Inbox" }, FullyReadFolders.Load().Items.OrderBy(f => f).ToArray());
            // The next run is a new process: the known mails come from EmailInfos.json.
            new Serializer(AppData.GetAppDataPath(EmailInfos.cFileName)).Load(out EmailInfos stored);
            EmailInfos.Instance.Items = stored?.Items ?? new Dictionary<int, EmailInfo>();

            // A ZIP holding only one worksheet XML, attached as sheet.xlsx; printing it must still
            // succeed with an empty error message.
            var sheet = Zip("xl/worksheets/sheet1.xml", "<worksheet><sheetData><row><c t=\"inlineStr\"><is><t>Total</t></is></c><c><v>100</v></c></row></sheetData></worksheet>");
            AddMail("invoice2", "Invoice 2", new DateTime(2026, 12, 7), "Inbox", AttachmentPart("sheet.xlsx", sheet));
            AddMail("hello", "Hello", new DateTime(2026, 12, 7));
            var printedBefore = PrintedCount(0);
            var tempPdfsBefore = Directory.GetFiles(AppData.GetTempDirectory(), "*.pdf");
            // The two mails added after the first run; the old mail is already known.
            Assert.Equal(2, RunOnce().Count);

            // Both attachments sit in the sender's folder, and the mail is saved twice under the
            // same name, as MSG by the first profile and as PDF by the second.
            Assert.Equal(new[] { Path.Combine("Alice", "Invoice 2_doc.txt"), Path.Combine("Alice", "Invoice 2_sheet.xlsx"), Path.Combine("mails", "Invoice 2.msg"), Path.Combine("mails", "Invoice 2.pdf") }, FilesIn(Out));
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(Out, "mails", "Invoice 2.pdf")));
            Assert.Equal("Invoice 2: 100 EUR", File.ReadAllText(Path.Combine(Out, "Alice", "Invoice 2_doc.txt")));
            // The matching mail was moved after success and answered; the other one stays unread where it was.
            Assert.True(File.Exists(Path.Combine(Store, "Inbox", "Done", "invoice2.eml")));
            // The "Hello" mail matched no profile and the old one was never processed, so both
            // remain in the inbox.
            Assert.Equal(new[] { "hello.eml", "old.eml" }, Directory.GetFiles(Path.Combine(Store, "Inbox"), "*.eml").Select(Path.GetFileName).OrderBy(f => f).ToArray());
            // Exactly one reply was sent, the one to the matching mail.
            var reply = Directory.GetFiles(Path.Combine(Store, "Sent Items"), "*.eml").Select(File.ReadAllText).Single();
            Assert.Contains("Thank you, we got it.", reply);
            // The body was sent as quoted-printable ISO-8859-1, and the reply must carry it
            // decoded.
            Assert.Contains("Grüße", reply);
            Assert.Contains("To: Alice <alice@example.com>", reply);

            var processed = EmailInfos.Instance.GetEmailInfosEnumerated(false).Single(e => e.EmailId == "invoice2");
            Assert.Equal(TaskData.TaskProcessStatus.Success, processed.ProcessedItems.Single(p => p.ProfileName == "Invoice").GetProcessStatus());
            var printed = processed.ProcessedItems.Single(p => p.ProfileName == "Invoice PDF").DataListPrint;
            // The message and its two attachments, three print entries.
            Assert.Equal(3, printed.Count);
            Assert.All(printed, p => Assert.Equal(TaskData.TaskProcessStatus.Success, p.ProcessStatus));
            Assert.All(printed, p => Assert.Equal("PDF", p.PrinterName));
            Assert.Empty(printed.Single(p => p.AttachmentFileName == "sheet.xlsx").ErrorMessage);
            // Nothing fits the page range: no match, so no print is recorded for that profile.
            Assert.DoesNotContain(processed.ProcessedItems, p => p.ProfileName == "Invoice pages");
            // The message, doc.txt and sheet.xlsx each reached the printer.
            Assert.Equal(printedBefore + 3, PrintedCount(printedBefore + 3));
            // No temporary PDF created during this run is left behind.
            Assert.Empty(Directory.GetFiles(AppData.GetTempDirectory(), "*.pdf").Except(tempPdfsBefore));

            // The processed mail now lies in Done and the others are known, so a third run finds
            // nothing and no file is added.
            Assert.Empty(RunOnce());
            Assert.Equal(4, FilesIn(Out).Length);
            // The option is shared, so it is set back for the other tests.
            Options.Instance.Outlook.UseRedemption = false;
        }

        [Fact]
        public void EachPrintProfileChecksTheMailAndPrintsEachAttachmentAsItself()
        {
            // Profiles run by name: the first one also prints the embedded mail, which fails its filter.
            Func<string, bool, Profile> printing = (name, message) =>
            {
                var profile = new Profile { Name = name };
                profile.FolderManager.CheckedFoldersList.Add("\\\\Mailbox\\Inbox");
                profile.Filter.Subject = "Invoice";
                profile.TaskPrint.Active = true;
                profile.TaskPrint.PrintMessage = message;
                profile.TaskPrint.MessagePrintSettings.PrinterName = "PDF";
                // Each profile prints either the message or the attachments, never both.
                profile.TaskPrint.PrintAttachments = !message;
                profile.TaskPrint.AttachmentPrintSettings.PrinterName = "PDF";
                profile.TaskPrint.ZipManager.PrintZipArchives = true;
                return profile;
            };
            // The first and third profiles print the message, the second one the attachments.
            SaveProfiles(printing("Invoice 1", true), printing("Invoice 2", false), printing("Invoice 3", true));
            // Lets the inbox become known, so the mail below counts as new.
            RunOnce();

            // An archive with an entry that can't be printed, then a plain attachment, then a forwarded mail.
            File.WriteAllText(Path.Combine(Store, "Inbox", "invoice7.eml"),
                "From: Alice <alice@example.com>\r\nTo: Bob <bob@example.com>\r\nSubject: Invoice 7\r\nDate: Mon, 7 Dec 2026 09:30:00 +0000\r\n" +
                "Message-ID: <invoice7@example.com>\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
                "--b1\r\nContent-Type: text/plain\r\n\r\nAttached.\r\n" + AttachmentPart("docs.zip", Zip("README", "Read me first.")) +
                AttachmentPart("doc.txt", System.Text.Encoding.UTF8.GetBytes("Invoice 7: 100 EUR")) + "--b1\r\nContent-Type: message/rfc822\r\n\r\n" +
                "From: Carol <carol@example.com>\r\nTo: Alice <alice@example.com>\r\nSubject: Hello\r\nMessage-ID: <hello7@example.com>\r\n" +
                "MIME-Version: 1.0\r\nContent-Type: text/plain\r\n\r\nHi.\r\n--b1--\r\n");
            RunOnce();

            // One entry per profile, keyed by profile name, which is unique among these three.
            var printed = EmailInfos.Instance.GetEmailInfosEnumerated(false).Single(e => e.EmailId == "invoice7").ProcessedItems.ToDictionary(p => p.ProfileName, p => p.DataListPrint);
            // Single shows the embedded mail added no second print entry to the message profile.
            Assert.Equal(TaskData.TaskProcessStatus.Success, printed["Invoice 1"].Single().ProcessStatus);
            // The README inside docs.zip can't be printed, so only the plain doc.txt is required
            // to succeed.
            Assert.Equal(TaskData.TaskProcessStatus.Success, printed["Invoice 2"].Single(p => p.AttachmentFileName == "doc.txt").ProcessStatus);
            Assert.Equal(TaskData.TaskProcessStatus.Success, printed["Invoice 3"].Single().ProcessStatus);
        }

        [Fact]
        public void CatchUpProcessesOnlyTheMailsOfItsPeriod()
        {
            var profile = SaveAttachmentsProfile("Invoice");
            // A notification goes out after each successful processing.
            profile.Notification.NotifyOnSuccess = true;
            profile.Notification.RecipientsOnSuccess = "boss@example.com";
            SaveProfiles(profile);
            AddMail("early", "Invoice 1", new DateTime(2026, 11, 20));
            AddMail("inside", "Invoice 2", new DateTime(2026, 12, 2));
            AddMail("late", "Invoice 3", new DateTime(2026, 12, 20));
            // A pause between the mails, with no main application to cancel it.
            Options.Instance.Processing.PauseUntilProcessingNextMessage = 1;

            // Dates in the yyyy-MM-dd form; the command-line test shows another form is refused.
            CMDEvaluator.Instance.Evaluate(new[] { "CatchUp", "From=2026-12-01", "To=2026-12-10", "SendNotifications" });
            Assert.Equal(CMDEvaluator.ValidationResults.Valid, CMDEvaluator.Instance.ValidationResult);
            // Stores the catch-up request built from the arguments.
            Assert.True(CMDEvaluator.Instance.CreateCatchUpInfo());

            // frmMain's CatchUp: the watcher, then the post processor.
            var outlookApp = new Application();
            RDOSession session = RedemptionLoader.new_RDOSession();
            session.MAPIOBJECT = outlookApp.Session.MAPIOBJECT;
            // The watcher's result is not used; the post processor runs on its own.
            new Watcher(session, null, true).CheckForNewEmails(outlookApp, Watcher.InspectionScopes.Full, true);
            session.MAPIOBJECT = outlookApp.Session.MAPIOBJECT;
            new PostProcessor(outlookApp, session, session, null, true).ProcessItems();
            Options.Instance.Processing.PauseUntilProcessingNextMessage = 0;

            // Only the mail dated inside the period was processed; the earlier and later ones were
            // skipped.
            Assert.Equal(new[] { Path.Combine("Alice", "Invoice 2_doc.txt") }, FilesIn(Out));
            // One notification, sent to the address configured for success.
            Assert.Contains("boss@example.com", Directory.GetFiles(Path.Combine(Store, "Sent Items"), "*.eml").Select(File.ReadAllText).Single());
        }

        [Fact]
        public void TheCommandLineIsValidOnlyForAKnownTaskWithKnownArguments()
        {
            var evaluator = CMDEvaluator.Instance;
            evaluator.Evaluate(new string[0]);
            Assert.Equal(CMDEvaluator.ValidationResults.NoArguments, evaluator.ValidationResult);
            // The task name is accepted in lower case.
            evaluator.Evaluate(new[] { "runonce" });
            Assert.Equal(CMDEvaluator.Tasks.RunOnce, evaluator.Task);
            // RunOnce is not a catch-up, so nothing is created.
            Assert.False(evaluator.CreateCatchUpInfo());
            // Refused: an unknown task, an extra argument after RunOnce, a profile id that is not
            // a number, a date not written yyyy-MM-dd, and a start after the end.
            foreach (var args in new[] { new[] { "Process" }, new[] { "RunOnce", "x" }, new[] { "CatchUp", "Profiles=1,a" },
                                         new[] { "CatchUp", "From=12/01/2026" }, new[] { "CatchUp", "From=2026-12-10", "To=2026-12-01" } })
            {
                evaluator.Evaluate(args);
                Assert.Equal(CMDEvaluator.ValidationResults.Invalid, evaluator.ValidationResult);
            }

            // Without profile ids every profile is caught up.
            SaveProfiles(SaveAttachmentsProfile("A"), SaveAttachmentsProfile("B"));
            evaluator.Evaluate(new[] { "CatchUp", "SendNotifications" });
            Assert.True(evaluator.CreateCatchUpInfo());
            var info = CatchUpInfo.Load();
            Assert.Equal(2, info.ProfileIDs.Count);
            Assert.True(info.SendNotifications);
            Assert.False(info.LimitPeriod);
        }

        [Fact]
        public void ExistingFilesAreNumberedOrKeptAndAnErrorIsNotified()
        {
            // Three profiles with the same filter: the first keeps the default handling of an
            // existing file, the second keeps the existing file, and the third saves into a folder
            // that can't be created.
            var numbered = SaveAttachmentsProfile("Invoice");
            numbered.TaskSaveAttachments.StorageManager.Subfolders = "numbered";
            numbered.TaskSaveAttachments.StorageManager.Filename = "<FileName>";
            var kept = SaveAttachmentsProfile("Invoice");
            kept.TaskSaveAttachments.StorageManager.Subfolders = "kept";
            kept.TaskSaveAttachments.StorageManager.Filename = "<FileName>";
            kept.TaskSaveAttachments.StorageManager.ExistsOption = StorageManager.FileExistsOption.Cancel;
            // A file where its folder should be makes saving fail.
            var failing = SaveAttachmentsProfile("Invoice");
            failing.TaskSaveAttachments.StorageManager.FixedPath = Path.Combine(Out, "blocked");
            failing.Notification.NotifyOnError = true;
            failing.Notification.RecipientsOnError = "admin@example.com";
            SaveProfiles(numbered, kept, failing);
            Directory.CreateDirectory(Out);
            // A plain file named "blocked" takes the place of the folder the third profile needs.
            File.WriteAllText(Path.Combine(Out, "blocked"), "");
            // Lets the inbox become known, so the two mails below count as new.
            RunOnce();

            AddMail("invoice1", "Invoice 1", new DateTime(2026, 12, 7));
            AddMail("invoice2", "Invoice 2", new DateTime(2026, 12, 8));
            RunOnce();

            // Both mails carry doc.txt; the second copy is numbered doc(1).txt.
            Assert.Equal(new[] { "doc(1).txt", "doc.txt" }, FilesIn(Path.Combine(Out, "numbered")).Select(Path.GetFileName).ToArray());
            // The first mail's file remains; the second one's was not written over it.
            Assert.Equal("Invoice 1: 100 EUR", File.ReadAllText(Path.Combine(Out, "kept", "doc.txt")));
            var second = EmailInfos.Instance.GetEmailInfosEnumerated(false).Single(e => e.EmailId == "invoice2");
            // Ids 2 and 3 are the second and third profiles saved above.
            Assert.Equal(TaskData.TaskProcessStatus.NotOverwritten, second.ProcessedItems.Single(p => p.ProfileId == 2).DataListSaveAttachments.Single().ProcessStatus);
            Assert.Equal(TaskData.TaskProcessStatus.Error, second.ProcessedItems.Single(p => p.ProfileId == 3).GetProcessStatus());
            var notifications = Directory.GetFiles(Path.Combine(Store, "Sent Items"), "*.eml").Select(File.ReadAllText).ToList();
            // Saving failed for both mails, so two error notifications were sent.
            Assert.Equal(2, notifications.Count(n => n.Contains("admin@example.com")));
        }

        [Fact]
        public void OnlyTheZipEntriesThatPassTheFilterAreExtracted()
        {
            var profile = SaveAttachmentsProfile("Invoice");
            // No subfolder, so the entries land directly in Out under their own names.
            profile.TaskSaveAttachments.StorageManager.Subfolders = "";
            profile.TaskSaveAttachments.StorageManager.Filename = "<FileName>";
            profile.TaskSaveAttachments.ZipManager.UnpackZipArchives = true;
            // Only entries that pass the file-name filter "invoice" are unpacked.
            profile.TaskSaveAttachments.ZipManager.FilterForFilename = "invoice";
            // The mail saved after the extraction is named after the mail, not after the last entry.
            profile.TaskSaveEmails.Active = true;
            profile.TaskSaveEmails.FileType = TaskSaveEmails.FileTypes.olMSG;
            profile.TaskSaveEmails.StorageManager.FixedPath = Path.Combine(Out, "mails");
            profile.TaskSaveEmails.StorageManager.Filename = "<Subject>";
            SaveProfiles(profile);
            RunOnce();

            byte[] zip = Zip("invoice.txt", "Invoice 5: 100 EUR", "notes.txt", "not wanted");
            File.WriteAllText(Path.Combine(Store, "Inbox", "zipped.eml"),
                "From: Alice <alice@example.com>\r\nTo: Bob <bob@example.com>\r\nSubject: Invoice 5\r\nDate: Mon, 7 Dec 2026 09:30:00 +0000\r\n" +
                "Message-ID: <zipped@example.com>\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
                "--b1\r\nContent-Type: text/plain\r\n\r\nAttached.\r\n--b1\r\nContent-Type: application/zip; name=\"docs.zip\"\r\n" +
                "Content-Disposition: attachment; filename=\"docs.zip\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
                Convert.ToBase64String(zip, Base64FormattingOptions.InsertLineBreaks) + "\r\n--b1--\r\n");
            RunOnce();

            // The entry notes.txt fails the filter and the archive itself is not stored, so only
            // invoice.txt is saved outside the mails folder.
            Assert.Equal(new[] { "invoice.txt" }, FilesIn(Out).Where(f => !f.StartsWith("mails")).Select(Path.GetFileName).ToArray());
            Assert.Equal(new[] { "Invoice 5.msg" }, FilesIn(Path.Combine(Out, "mails")));
            Assert.Equal("Invoice 5: 100 EUR", File.ReadAllText(Directory.GetFiles(Out, "invoice.txt", SearchOption.AllDirectories).Single()));
        }
    }
}
