// Stand-in for the processor's main application (AutomaticEmailProcessor.exe, not part of this code)
// in IPC mode. It holds the main app's mutex on a thread of its own, serves one IPCData at
// "IXDEVOServerMethods" over an IpcServerChannel named by AppData.GetChannelName(), and runs the
// processor (IXDEVOProcessor.Program.Main without arguments) on an STA thread of this process, since
// Mono's named mutexes do not cross processes. It writes the inputs that the states read
// (Options.json, CatchUpInfo.json, LinkEditingInfo.json, IPCData.ReportSettings), sets the execution
// states of its command line one after another, waits for the after-run state that the processor
// writes back, prints the IPCData fields and the state's result, then sets ShutDownProcesses (or
// frees the mutex) and ends when the processor has exited.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using CysaVik;
using CysaVik.Classes;
using CysaVik.LinkFiles;
using States = CysaVik.IPCData.ExecutionStates;

namespace MainApp
{
    public static class Program
    {
        const string cMutexName = @"Local\IxvidexSoftware.AutomaticEmailProcessor.exe";
        const string cUsage = @"MainApp <State> [<State> ...] [options]
States: QuickNewCreatedCheck, NewCreatedCheck, ProcessingAfterPause, PostProcessingAfterPause,
        ReportGenerationAfterPause, LinkEditingAfterPause, FullyReadFoldersUpdateAfterPause, Sleeping
Options:
  From=yyyy-MM-dd To=yyyy-MM-dd  period of the report (default: the last 30 days) and of post processing
  Target=File|Email              report target (default File)
  Profiles=1,2                   profiles to post-process (default: all)
  CancelAfter=N                  sets CancelPostProcessing when PostProcessCurrentCount reaches N
  OldPath=dir NewPath=dir [Edit] [Folder=\\Mailbox\Inbox] [SubFolders]
                                 link editing (a preview unless Edit; default folders: the profiles')
  Recipients=a@b Pause=N Redemption=on|off
                                 options saved to Options.json (report recipients, seconds between
                                 post-processed mails, Redemption); LastOptionsChanged tells the processor
  AutoReport                     a daily report is due: waits for the processor's automatic report check
  Exit=Mutex                     ends the processor by freeing the mutex, not by ShutDownProcesses
  Timeout=seconds                longest wait for each state (default 120)";

        /// <summary>
        /// What the processor writes back when it has done a state; a state not here is not waited for.
        /// </summary>
        static readonly Dictionary<States, States> _afterRunStates = new Dictionary<States, States>
        {
            { States.QuickNewCreatedCheck, States.ProcessingAfterWatching },
            { States.NewCreatedCheck, States.ReportGenerationAfterWatching },
            { States.ProcessingAfterPause, States.ProcessingAfterRun },
            { States.PostProcessingAfterPause, States.PostProcessingAfterRun },
            { States.ReportGenerationAfterPause, States.ReportGenerationAfterRun },
            { States.LinkEditingAfterPause, States.Sleeping },
            { States.FullyReadFoldersUpdateAfterPause, States.FullyReadFoldersUpdateAfterRun }
        };

        public static int Main(string[] args)
        {
            var begun = DateTime.Now;
            var states = new List<States>();
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var arg in args)
            {
                if (char.IsLetter(arg[0]) && Enum.TryParse(arg, true, out States state))
                    states.Add(state);
                else
                    options[arg.Split('=')[0]] = arg.Contains("=") ? arg.Substring(arg.IndexOf('=') + 1) : "";
            }
            if (!states.Any())
            {
                Console.WriteLine(cUsage);
                return 2;
            }
            string Get(string key) => options.TryGetValue(key, out var value) ? value : null;
            DateTime? GetDate(string key) => Get(key) == null ? (DateTime?)null : DateTime.ParseExact(Get(key), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var timeout = TimeSpan.FromSeconds(int.Parse(Get("Timeout") ?? "120"));
            var ipcData = new IPCData();

            // Inputs of the states, written as the main app writes them before it sets a state.
            var settings = Options.Load();
            if (Get("Recipients") != null)
                settings.Report.Recipients = Get("Recipients");
            if (Get("Pause") != null)
                settings.Processing.PauseUntilProcessingNextMessage = int.Parse(Get("Pause"));
            if (Get("Redemption") != null)
                settings.Outlook.UseRedemption = Get("Redemption").Equals("on", StringComparison.OrdinalIgnoreCase);
            if (Get("AutoReport") != null)
            {
                settings.Report.SendReport = true;
                settings.Report.Interval = CysaVik.Classes.Options.OptionsReport.Intervals.Day;
                settings.Report.IntervalTime = DateTime.Today;
                ReportHelper.WriteLastSentTime(DateTime.Today.AddDays(-1));
            }
            if (new[] { "Recipients", "Pause", "Redemption", "AutoReport" }.Any(options.ContainsKey))
                settings.Save();
            ipcData.LastOptionsChanged = File.GetLastWriteTime(AppData.GetAppDataPath("Options.json")).Ticks;
            var from = GetDate("From");
            var to = GetDate("To")?.AddDays(1).AddSeconds(-1);
            if (states.Contains(States.PostProcessingAfterPause))
                new CatchUpInfo
                {
                    ProfileIDs = Get("Profiles")?.Split(',').Select(int.Parse).ToList() ?? Profiles.Load().List.Select(p => p.Id).ToList(),
                    LimitPeriod = from != null || to != null,
                    DateFrom = from ?? DateTime.MinValue,
                    DateTo = to ?? DateTime.MaxValue
                }.Save();
            ipcData.ReportSettings = new ReportSettings
            {
                OutputTarget = (ReportSettings.OutputTargets)Enum.Parse(typeof(ReportSettings.OutputTargets), Get("Target") ?? "File", true),
                Period = ReportGenerator.Periods.FromTo,
                DateFrom = from ?? DateTime.Today.AddDays(-30),
                DateTo = to ?? DateTime.Today.AddDays(1).AddSeconds(-1)
            };
            if (states.Contains(States.LinkEditingAfterPause))
            {
                var linkEditingInfo = LinkEditingInfo.Load();
                linkEditingInfo.OldPath = Get("OldPath") ?? "";
                linkEditingInfo.NewPath = Get("NewPath") ?? "";
                linkEditingInfo.Preview = Get("Edit") == null;
                linkEditingInfo.FolderPaths = Get("Folder")?.Split(';').ToList() ?? new List<string>();
                linkEditingInfo.IncludingSubFolders = Get("SubFolders") != null;
                linkEditingInfo.Save();
            }

            // The main app's mutex: while it is held, the processor's tmrMutex keeps it alive.
            var mutexHeld = new ManualResetEvent(false);
            var freeMutex = new ManualResetEvent(false);
            new Thread(() =>
            {
                using (var mutex = new Mutex(false, cMutexName))
                {
                    mutex.WaitOne();
                    mutexHeld.Set();
                    freeMutex.WaitOne();
                    mutex.ReleaseMutex();
                }
            }) { IsBackground = true }.Start();
            mutexHeld.WaitOne();

            var channel = new IpcServerChannel("ipc server", AppData.GetChannelName());
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(ipcData, "IXDEVOServerMethods");

            var processor = new Thread(() => IXDEVOProcessor.Program.Main(new string[0]));
            processor.SetApartmentState(ApartmentState.STA);
            processor.Start();
            var allDone = WaitFor(() => !ipcData.Initializing || !processor.IsAlive, timeout) && !ipcData.Initializing;
            Console.WriteLine(allDone ? "Processor connected over ipc://" + AppData.GetChannelName() + "/IXDEVOServerMethods" : "Processor did not connect");

            int.TryParse(Get("CancelAfter"), out var cancelAfter);
            for (var i = 0; i < states.Count && allDone; i++)
            {
                var state = states[i];
                ipcData.PostProcessTotalCount = ipcData.PostProcessCurrentCount = ipcData.PostProcessSuccessCount = 0;
                ipcData.PostProcessNotOverwrittenCount = ipcData.PostProcessErrorCount = ipcData.PostProcessNoMatchCount = 0;
                ipcData.CancelPostProcessing = ipcData.PostProcessingFinished = false;
                var started = DateTime.Now;
                var fullyReadFolders = string.Join(", ", FullyReadFolders.Load().Items);
                ipcData.ExecutionStatus = state;
                var done = !_afterRunStates.ContainsKey(state) || WaitFor(() =>
                {
                    if (cancelAfter > 0 && ipcData.PostProcessCurrentCount >= cancelAfter && !ipcData.CancelPostProcessing)
                    {
                        ipcData.CancelPostProcessing = true;
                        Console.WriteLine($"CancelPostProcessing set at PostProcessCurrentCount {ipcData.PostProcessCurrentCount}");
                    }
                    return ipcData.ExecutionStatus == _afterRunStates[state] && (state != States.LinkEditingAfterPause || ipcData.PostProcessingFinished);
                }, timeout);
                allDone &= done;
                Console.WriteLine($"== {state}: {(done ? "done" : "timed out")} after {(DateTime.Now - started).TotalSeconds:0.0} s");
                foreach (var property in typeof(IPCData).GetProperties().Where(p => p.GetGetMethod().IsStatic == false && p.Name != nameof(IPCData.ReportSettings)))
                    Console.WriteLine($"  {property.Name}: {property.GetValue(ipcData)}");
                if (state == States.FullyReadFoldersUpdateAfterPause)
                    Console.WriteLine("  FullyReadFolders before: " + fullyReadFolders);
                PrintResult(state, started, ipcData);
            }

            if (allDone && Get("AutoReport") != null)
            {
                var started = DateTime.Now;
                Console.WriteLine("Waiting for the automatic report check (the processor's first one comes a minute after its start)");
                allDone = WaitFor(() => !new ReportHelper(Options.Load().Report).GetShouldSendReportForThisPeriod(), TimeSpan.FromSeconds(90));
                Console.WriteLine($"== AutoReport: {(allDone ? "sent" : "not sent")} after {(DateTime.Now - started).TotalSeconds:0.0} s");
                PrintReports(begun);
            }

            if (Get("Exit")?.Equals("Mutex", StringComparison.OrdinalIgnoreCase) == true)
            {
                Console.WriteLine("Freeing the main app's mutex");
                freeMutex.Set();
            }
            else
            {
                Console.WriteLine("Setting ShutDownProcesses");
                ipcData.ShutDownProcesses = true;
            }
            var exited = processor.Join(TimeSpan.FromSeconds(30));
            Console.WriteLine(exited ? "Processor exited" : "Processor did not exit");
            freeMutex.Set();
            ChannelServices.UnregisterChannel(channel);
            Environment.Exit(allDone && exited ? 0 : 1);
            return 0;
        }

        static bool WaitFor(Func<bool> condition, TimeSpan timeout)
        {
            var end = DateTime.Now + timeout;
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        static void PrintResult(States state, DateTime started, IPCData ipcData)
        {
            switch (state)
            {
                case States.QuickNewCreatedCheck:
                case States.NewCreatedCheck:
                case States.FullyReadFoldersUpdateAfterPause:
                    Console.WriteLine("  FullyReadFolders: " + string.Join(", ", FullyReadFolders.Load().Items));
                    break;
                case States.ProcessingAfterPause:
                case States.PostProcessingAfterPause:
                    foreach (var emailInfo in EmailInfos.Instance.Items.Values.ToList())
                        foreach (var processedItem in emailInfo.ProcessedItems.Where(p => p.ProcessedDate >= started.AddSeconds(-1)))
                            Console.WriteLine($"  Processed: \"{emailInfo.Subject}\" by profile \"{processedItem.ProfileName}\" ({processedItem.ProcessType}): {processedItem.GetProcessStatus()}");
                    break;
                case States.ReportGenerationAfterPause:
                    Console.WriteLine($"  Report: {ipcData.ReportSettings.OutputTarget} {ipcData.ReportSettings.DateFrom:yyyy-MM-dd HH:mm:ss} - {ipcData.ReportSettings.DateTo:yyyy-MM-dd HH:mm:ss}");
                    PrintReports(started.AddSeconds(-1));
                    break;
                case States.LinkEditingAfterPause:
                    var linkEditingInfo = LinkEditingInfo.Load();
                    Console.WriteLine($"  Links {linkEditingInfo.OldPath} -> {linkEditingInfo.NewPath}{(linkEditingInfo.Preview ? " (preview)" : "")}, by {(Options.Instance.Outlook.UseRedemption ? "LinkEditorRDO" : "LinkEditorO")}:");
                    foreach (var info in linkEditingInfo.StatusInfos)
                        Console.WriteLine($"  {info.EmailFolder} \"{info.Subject}\": {(string.IsNullOrEmpty(info.ErrorMsg) ? info.AllFilesExist ? "all files exist" : "missing " + info.PathOfMissingFile : "error " + info.ErrorMsg)}");
                    break;
            }
        }

        static void PrintReports(DateTime since)
        {
            var folder = Path.Combine(AppData.GetTempDirectory(), ReportGenerator.cReportFolderName);
            if (Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder, "*.html").Where(f => File.GetLastWriteTime(f) >= since))
                    Console.WriteLine("  Report file: " + file);
        }
    }
}
