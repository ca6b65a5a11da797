/*
 * Runs the real processor in IPC mode. Each test prepares a mail store of .eml files, a profile
 * and saved state files. WithProcessor then publishes an IPCData over remoting, takes the main
 * app's named mutex, and starts Program.Main on an STA thread. The test sets ExecutionStatus,
 * polls with WaitFor for the state the processor reports afterwards, and checks the saved files,
 * counters and timestamps. It ends the processor either through ShutDownProcesses or by releasing
 * the mutex. The channel and object are always unregistered, so the next test can register the
 * same name.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using CysaVik;
using CysaVik.Classes;
using CysaVik.LinkFiles;
using Xunit;
using States = CysaVik.IPCData.ExecutionStates;

namespace Tests
{
    /// <summary>
    /// IPC mode: a real frmMain (Program.Main on an STA thread) commanded through an IPCData served over
    /// an IpcServerChannel while the test holds the main app's mutex, as stubs/MainApp does.
    /// </summary>
    public class IpcTests : IDisposable
    {
        /// <summary>
        /// Store holds the mail folders as directories of .eml files. Out is where the profile
        /// saves attachments.
        /// </summary>
        static readonly string Store = Path.Combine(TestEnvironment.Root, "store"), Out = Path.Combine(TestEnvironment.Root, "out");
        /// <summary>
        /// The folder path the profile watches, and the one FullyReadFolders lists.
        /// </summary>
        const string Inbox = "\\\\Mailbox\\Inbox";
        readonly IPCData _ipc = new IPCData();

        public IpcTests()
        {
            TestEnvironment.Init();
            // Both directories are wiped, so every test starts with an empty Inbox and no saved
            // attachments.
            foreach (var dir in new[] { Store, Out }.Where(Directory.Exists))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(Path.Combine(Store, "Inbox"));
            // Called here too, so each test also starts from default options.
            Dispose();
            // Clears all saved state the processor reads, so no earlier test's data leaks into the
            // next.
            foreach (var file in new[] { Profiles.cFileName, FullyReadFolders.cFileName, EmailInfos.cFileName, CatchUpInfo.cFileName, LinkEditingInfo.cFileName })
                File.Delete(AppData.GetAppDataPath(file));
            EmailInfos.Instance.Items.Clear();
            var profile = new Profile { Name = "Invoices" };
            profile.FolderManager.CheckedFoldersList.Add(Inbox);
            profile.Filter.Subject = "Invoice";
            profile.TaskSaveAttachments.Active = true;
            profile.TaskSaveAttachments.StorageManager.FixedPath = Out;
            // For a mail with subject "Invoice 2" and attachment doc.txt, this gives "Invoice
            // 2_doc.txt" in Out.
            profile.TaskSaveAttachments.StorageManager.Filename = "<Subject>_<FileName>";
            var profiles = new Profiles();
            profiles.Add(profile);
            profiles.Save();
        }

        public void Dispose() // default options
        {
            File.Delete(AppData.GetAppDataPath("Options.json"));
            Options.Instance.Reload();
        }

        /// <summary>
        /// Writes a multipart mail from Alice with a text part and one attachment, fileName, whose
        /// body is content. The default date is 7 Dec 2026.
        /// </summary>
        static void AddMail(string folder, string name, string subject, string fileName = "doc.txt", string content = "100 EUR", string date = "Mon, 7 Dec 2026 09:30:00 +0000")
        {
            Directory.CreateDirectory(Path.Combine(Store, folder));
            File.WriteAllText(Path.Combine(Store, folder, name + ".eml"),
                "From: Alice <alice@example.com>\r\nSubject: " + subject + "\r\nDate: " + date + "\r\n" +
                "Message-ID: <" + name + "@example.com>\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\n" +
                "Content-Type: text/plain\r\n\r\nAttached.\r\n--b1\r\nContent-Type: application/octet-stream; name=\"" + fileName + "\"\r\n" +
                "Content-Disposition: attachment; filename=\"" + fileName + "\"\r\n\r\n" + content + "\r\n--b1--\r\n");
        }

        /// <summary>
        /// Polls every 20 ms until the deadline. It checks once more at the end, so a condition
        /// that turns true right at the deadline still passes.
        /// </summary>
        static bool WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(20);
            return condition();
        }

        // The main app's part: serves _ipc, holds its mutex, starts the processor, lets drive command it,
        // then ends it by ShutDownProcesses or by freeing the mutex.
        void WithProcessor(Action drive, bool exitByFreeingTheMutex = false)
        {
            // Publishes _ipc on the app's channel under IXDEVOServerMethods. The processor must be
            // able to reach it before it starts.
            var channel = new IpcServerChannel("ipc server", AppData.GetChannelName());
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(_ipc, "IXDEVOServerMethods");
            ManualResetEvent held = new ManualResetEvent(false), free = new ManualResetEvent(false);
            // A Mutex can only be released by the thread that owns it. So one thread takes the
            // mutex, waits on free, and releases it itself.
            new Thread(() =>
            {
                var mutex = new Mutex(false, @"Local\IxvidexSoftware.AutomaticEmailProcessor.exe");
                mutex.WaitOne();
                held.Set();
                free.WaitOne();
                mutex.ReleaseMutex();
            }).Start();
            // The processor starts only once the mutex is held, as if the main app were running.
            held.WaitOne();
            var processor = new Thread(() => IXDEVOProcessor.Program.Main(new string[0]));
            // STA is needed for the WinForms main form.
            processor.SetApartmentState(ApartmentState.STA);
            processor.Start();
            try
            {
                // Commands are only sent after the processor has cleared Initializing.
                Assert.True(WaitFor(() => !_ipc.Initializing, 10));
                drive();
                if (exitByFreeingTheMutex)
                    free.Set();
                else
                    _ipc.ShutDownProcesses = true;
                // The processor thread must exit within five seconds of either way of ending.
                Assert.True(processor.Join(5000));
            }
            finally
            {
                // Runs even after a failed assertion. It stops the processor and frees the
                // remoting name for the next test.
                _ipc.ShutDownProcesses = true;
                free.Set();
                processor.Join(5000);
                RemotingServices.Disconnect(_ipc);
                ChannelServices.UnregisterChannel(channel);
            }
        }

        /// <summary>
        /// Sets a state and waits up to 15 seconds for the state the processor moves to when done.
        /// </summary>
        void Run(States state, States afterRun)
        {
            _ipc.ExecutionStatus = state;
            Assert.True(WaitFor(() => _ipc.ExecutionStatus == afterRun, 15), state + " not done");
        }

        [Fact]
        public void AFullCheckReadsANewFolderInFull()
        {
            // Inbox is not in FullyReadFolders, so a full check reads it completely. It marks the
            // mail legacy, leaves LastReceived at 0, and sets all three check timestamps.
            AddMail("Inbox", "old", "Invoice 1");
            var start = DateTime.Now;
            WithProcessor(() => Run(States.NewCreatedCheck, States.ReportGenerationAfterWatching));
            Assert.Equal(new[] { Inbox }, FullyReadFolders.Load().Items);
            Assert.True(EmailInfos.Instance.GetEmailInfosEnumerated(false).Single().IsLegacyMessage);
            Assert.Equal(0, _ipc.LastReceived);
            Assert.True(new[] { _ipc.LastFullCheck, _ipc.LastQuickCheck, _ipc.LastRegularCheckOrProcessing }.All(d => d > start));
        }

        [Fact]
        public void AQuickCheckFindsANewMailAndProcessingRunsOnlyWhenLastReceivedChanged()
        {
            // Inbox is already fully read, so only a quick check applies.
            new FullyReadFolders { Items = { Inbox } }.Save();
            AddMail("Inbox", "invoice2", "Invoice 2");
            // Older than the quick check's 30 days: not found.
            AddMail("Inbox", "invoice0", "Invoice 0", date: DateTime.Now.AddDays(-40).ToString("R"));
            var start = DateTime.Now;
            var saved = Path.Combine(Out, "Invoice 2_doc.txt");
            WithProcessor(() =>
            {
                // The quick check finds the new mail and sets LastReceived, while LastFullCheck
                // keeps its default.
                Run(States.QuickNewCreatedCheck, States.ProcessingAfterWatching);
                Assert.True(_ipc.LastReceived > start.Ticks && _ipc.LastQuickCheck > start);
                Assert.Equal(default, _ipc.LastFullCheck);
                Run(States.ProcessingAfterPause, States.ProcessingAfterRun);
                Assert.Equal("100 EUR", File.ReadAllText(saved));
                Assert.True(_ipc.LastProcessedRegularly > start.Ticks);
                // LastReceived has not changed, so the second processing run must not save the
                // file again.
                File.Delete(saved);
                Run(States.ProcessingAfterPause, States.ProcessingAfterRun);
            });
            Assert.False(File.Exists(saved));
            Assert.False(File.Exists(Path.Combine(Out, "Invoice 0_doc.txt")));
            // Only the first run is recorded as a processed item.
            Assert.Single(EmailInfos.Instance.GetEmailInfosEnumerated(false).Single().ProcessedItems);
        }

        [Fact]
        public void PostProcessingCountsItsMailsAndStopsWhenCancelled()
        {
            foreach (var n in new[] { 1, 2, 3 })
                AddMail("Inbox", "invoice" + n, "Invoice " + n);
            // This adds a pause after each mail, during which the cancel arrives.
            Options.Instance.Processing.PauseUntilProcessingNextMessage = 10;
            WithProcessor(() =>
            {
                _ipc.ExecutionStatus = States.PostProcessingAfterPause;
                Assert.True(WaitFor(() => _ipc.PostProcessSuccessCount == 1, 15));
                // Ends the pause after the first mail, and the run before the next one.
                _ipc.CancelPostProcessing = true;
                Assert.True(WaitFor(() => _ipc.ExecutionStatus == States.PostProcessingAfterRun, 5));
            });
            // All three mails are counted, but only one is processed, so only one file reaches
            // Out.
            Assert.Equal(3, _ipc.PostProcessTotalCount);
            Assert.Equal(1, _ipc.PostProcessSuccessCount);
            Assert.True(_ipc.PostProcessingFinished);
            Assert.Single(Directory.GetFiles(Out));
        }

        [Fact]
        public void ReportGenerationSendsTheReportOfItsPeriodAndADueReportIsSentAutomatically()
        {
            // Two processed mails, dated 7 Dec and 7 Nov 2026. Only the first lies in the December
            // period the report covers.
            foreach (var (id, date) in new[] { (1, new DateTime(2026, 12, 7)), (2, new DateTime(2026, 11, 7)) })
            {
                var item = new ProcessedItem { ProfileName = "Invoices", ProcessedDate = date };
                item.AddTaskData(new TaskDataSaveAttachments { ProcessStatus = TaskData.TaskProcessStatus.Success, FullPath = "/out/doc" + id });
                EmailInfos.Instance.AddOrUpdate(new EmailInfo { Id = id, EmailId = "mail" + id, Subject = "Invoice " + id, ProcessedItems = { item } });
            }
            Options.Instance.Report.Recipients = "boss@example.com";
            _ipc.ReportSettings = new ReportSettings { OutputTarget = ReportSettings.OutputTargets.Email, DateFrom = new DateTime(2026, 12, 1), DateTo = new DateTime(2026, 12, 31) };
            WithProcessor(() => Run(States.ReportGenerationAfterPause, States.ReportGenerationAfterRun));
            // The report file name is built from the period's dates.
            var report = File.ReadAllText(Path.Combine(AppData.GetTempDirectory(), ReportGenerator.cReportFolderName, "IXDEVO Bericht 2026-12-01 - 2026-12-31.html"));
            Assert.Contains("Invoice 1", report);
            Assert.DoesNotContain("Invoice 2", report);
            // Reads every mail sent so far from the Sent Items folder.
            string[] Sent() => Directory.GetFiles(Path.Combine(Store, "Sent Items"), "*.eml").Select(File.ReadAllText).ToArray();
            Assert.Contains("To: boss@example.com", Assert.Single(Sent()));

            // frmMain's five-minute check (CheckReportAutoGeneration): a daily report last sent yesterday is due.
            var reportOptions = Options.Instance.Report;
            reportOptions.SendReport = true;
            reportOptions.Interval = CysaVik.Classes.Options.OptionsReport.Intervals.Day;
            reportOptions.IntervalTime = DateTime.Today;
            // With a daily interval and the last sending yesterday, one report is due now.
            ReportHelper.WriteLastSentTime(DateTime.Today.AddDays(-1));
            foreach (var reportSettings in new ReportHelper(null).GetAutoGeneratedReportsToSend())
                ReportGenerator.Instance.GenerateReport(reportSettings, null, null);
            // Stamping the sending as now leaves no report due, as the last assertion checks.
            ReportHelper.WriteLastSentTime(DateTime.Now);
            Assert.Equal(2, Sent().Length);
            Assert.Empty(new ReportHelper(null).GetAutoGeneratedReportsToSend());
        }

        [Theory, InlineData(false), InlineData(true)]
        public void LinkEditingChangesTheLinksOfItsFoldersAndStopsWhenCancelled(bool useRedemption)
        {
            Options.Instance.Outlook.UseRedemption = useRedemption;
            Directory.CreateDirectory(Out);
            File.WriteAllText(Path.Combine(Out, "doc.txt"), "");
            // The attachment is a .attlnk link whose content is the old path /old/doc.txt.
            AddMail(Path.Combine("Inbox", "Links"), "linked", "Invoice 3", "doc.txt.attlnk", "/old/doc.txt");
            // Link editing replaces the /old prefix with Out. The target doc.txt exists there, and
            // Preview is off, so the mail is rewritten.
            new LinkEditingInfo { FolderPaths = { Inbox + "\\Links" }, OldPath = "/old", NewPath = Out, Preview = false }.Save();
            string Link() => new StreamReader(MimeKit.MimeMessage.Load(Path.Combine(Store, "Inbox", "Links", "linked.eml")).Attachments.OfType<MimeKit.MimePart>().Single().Content.Open()).ReadToEnd().Trim();
            WithProcessor(() =>
            {
                // The cancelled run goes first, leaving the link unchanged and the count at 0. The
                // second run then rewrites the link.
                foreach (var cancel in new[] { true, false })
                {
                    _ipc.CancelPostProcessing = cancel;
                    _ipc.PostProcessingFinished = false;
                    _ipc.ExecutionStatus = States.LinkEditingAfterPause;
                    Assert.True(WaitFor(() => _ipc.PostProcessingFinished && _ipc.ExecutionStatus == States.Sleeping, 15));
                    Assert.Equal(1, _ipc.PostProcessTotalCount);
                    Assert.Equal(cancel ? 0 : 1, _ipc.PostProcessCurrentCount);
                    Assert.Equal(cancel ? "/old/doc.txt" : Path.Combine(Out, "doc.txt"), Link());
                }
            });
            // The status reports AllFilesExist because Out/doc.txt was created before the run.
            Assert.True(LinkEditingInfo.Load().StatusInfos.Single().AllFilesExist);
        }

        [Fact]
        public void TheFullyReadFoldersUpdateKeepsOnlyTheFoldersOfActiveProfiles()
        {
            // \\Mailbox\Old belongs to no active profile, so the update drops it.
            new FullyReadFolders { Items = { Inbox, "\\\\Mailbox\\Old" } }.Save();
            WithProcessor(() => Run(States.FullyReadFoldersUpdateAfterPause, States.FullyReadFoldersUpdateAfterRun));
            Assert.Equal(new[] { Inbox }, FullyReadFolders.Load().Items);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void OptionsReloadWhenLastOptionsChangedChangesAndTheProcessorExitsWhenTold(bool exitByFreeingTheMutex)
        {
            WithProcessor(() =>
            {
                // The same stamp twice: the second saving is not read.
                foreach (var (stamp, recipients) in new[] { (1L, "a@x.com"), (2L, "b@x.com"), (2L, "c@x.com") })
                {
                    var options = Options.Load();
                    options.Report.Recipients = recipients;
                    options.Save();
                    _ipc.LastOptionsChanged = stamp;
                    // The wait must succeed for the first two savings and time out for the third.
                    Assert.Equal(recipients != "c@x.com", WaitFor(() => Options.Instance.Report.Recipients == recipients, 3));
                }
            }, exitByFreeingTheMutex);
        }
    }
}
