/*
 * Runs as a hidden form that performs one stage of mail processing per timer tick, driven by an
 * execution state shared with the main application. The constructor creates two Redemption
 * sessions. For the "RunOnce" or "CatchUp" command-line tasks it runs watcher and processor
 * directly and ends the process. Otherwise it connects to the main instance over IPC. Each tick of
 * tmrMain reads the next state, runs the matching stage, and writes the follow-up state back. The
 * watcher fills _newItems, which the regular processor consumes. tmrMutex ends the process once
 * the main application's mutex becomes free or a shutdown is requested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using static CysaVik.TaskData;
using Exception = System.Exception;
using IXDEVOProcessor.Classes;
using CysaVik;
using CysaVik.Classes;
using Redemption;
using static CysaVik.ProcessedItem.ItemProcessType;
using Action = System.Action;
using Application = Microsoft.Office.Interop.Outlook.Application;
using IPCData = CysaVik.IPCData;
using Options = CysaVik.Options;
using ProcessMonitor = IXDEVOProcessor.Classes.ProcessMonitor;
using IO = System.IO;
using OutlookItemType = Microsoft.Office.Interop.Outlook.OlItemType;
using Thread = System.Threading.Thread;
using Timer = System.Windows.Forms.Timer;


namespace IXDEVOProcessor
{
	public class frmMain : Form
	{
		/// <summary>
		/// LastReceived value seen by the previous GetNewItemsAvailable call; a change means new
		/// mail arrived.
		/// </summary>
		long _lastTimeStamp;
		/// <summary>
		/// Options-change stamp last applied; starts at 0, so the first tick reloads options
		/// whenever the main instance reports a nonzero stamp.
		/// </summary>
		long _lastOptionsChanged;
		bool _firstCheck = true;
		/// <summary>
		/// Set by ShutdownWatcher or tmrMutex_Tick; tmrMain_Tick exits the application at its next
		/// tick when this is true.
		/// </summary>
		bool _terminate;
		/// <summary>
		/// True while tmrMain_Tick runs a stage; tmrMutex_Tick then only sets _terminate instead of
		/// exiting at once.
		/// </summary>
		bool _processing;

		/// <summary>
		/// These flags are set only in the command-line branches of the constructor. When set,
		/// GetNextExecutionStatus returns a fixed stage instead of asking the main instance, and
		/// the stages skip writing state back.
		/// </summary>
		bool _runAloneModeForReportGenerator;
		bool _runAloneModeForProcessor;
		bool _runAloneModeForPostProcessor;
		bool _runAloneModeForWatcher;
		bool _runAloneModeForLinkEditor;
		bool _runAloneModeForFullyReadFoldersUpdate;

		System.Runtime.Remoting.Channels.Ipc.IpcClientChannel _channel;
		/// <summary>
		/// Proxy to the object served by the main instance; reads and writes on it are remote
		/// calls. Null when no channel was opened or connecting failed.
		/// </summary>
		IPCData _ipcData;
		Watcher _watcher;
		/// <summary>
		/// Both sessions receive the Outlook MAPIOBJECT in GetOutlookApplication and are detached
		/// (set to null) after each stage. The second is handed to Processor/PostProcessor as a
		/// separate session.
		/// </summary>
		RDOSession _session;
		RDOSession _sessionForThread;

		/// <summary>
		/// MinValue makes the first processing tick perform a subsequent replacement at once.
		/// </summary>
		System.DateTime _lastSubsequentReplacementPerformed = System.DateTime.MinValue;
		/// <summary>
		/// Starting four minutes back makes the first auto-generation check happen about one minute
		/// after start, since the tick requires at least 5 minutes to have passed.
		/// </summary>
		System.DateTime _lastReportAutoGenerationCheck = DateTime.Now.AddMinutes(-4);
		/// <summary>
		/// Filled by RunWatcher and read by RunProcessor for regular processing.
		/// </summary>
		List<ReceivedItem> _newItems = new List<ReceivedItem>();

		System.ComponentModel.IContainer components;
		Timer tmrMain;
		Timer tmrMutex;

		/// <summary>
		/// Together with Opacity 0, ShowInTaskbar false and the VisibleChanged handler, this keeps
		/// the form from ever showing or taking focus.
		/// </summary>
		protected override bool ShowWithoutActivation { get { return true; } }

		public frmMain()
		{
			InitializeComponent();

			//Creates the Redemption sessions
			try
			{
				// If creation fails, the sessions stay null and GetOutlookApplication skips
				// attaching MAPI to them.
				_session = RedemptionLoader.new_RDOSession();
				_sessionForThread = RedemptionLoader.new_RDOSession();
			}
			catch (Exception ex)
			{
				ErrorLog.Instance.Add(new ErrorLogItem(ex));
			}

			//Gets current user info.
			Application outlookApp = GetOutlookApplication();
			// User info is read only when an Outlook instance could be obtained.
			if (outlookApp != null)
				UserInfo.Instance.ReadUserInfo(outlookApp, _session);

			//Runs watcher and processor once via command line argument "RunOnce" and exits app.
			if (CMDEvaluator.Instance.ValidationResult == CMDEvaluator.ValidationResults.Valid)
			{
				// At this point no run-alone flag is set yet and _ipcData is still null, so the
				// watcher is built with those values.
				_watcher = new Watcher(_session, _ipcData, GetIsRunAloneModeForWatcher());
				if (CMDEvaluator.Instance.Task == CMDEvaluator.Tasks.RunOnce)
				{
					_runAloneModeForWatcher = true;
					_runAloneModeForProcessor = true;
					RunWatcher();
					OutlookHelper.Collect();
					RunProcessor(Regular);
					PerformSubsequentReplacement();
					CheckReportAutoGeneration();
					System.Windows.Forms.Application.ExitThread();
					// Ends the process from inside the constructor, so the form never starts its
					// timers.
					Environment.Exit(0);
				}
				//Creates a catch up task for the watcher and processor or performs it once via command line argument "CatchUp" and exits app.
				else if (CMDEvaluator.Instance.Task == CMDEvaluator.Tasks.CatchUp)
				{
					_runAloneModeForWatcher = true;
					_runAloneModeForPostProcessor = true;
					// Watcher and post processor run only when the catch-up info could be created;
					// the process exits either way.
					if (CMDEvaluator.Instance.CreateCatchUpInfo())
					{
						RunWatcher();
						OutlookHelper.Collect();
						RunProcessor(CysaVik.ProcessedItem.ItemProcessType.Subsequent);
					}

					System.Windows.Forms.Application.ExitThread();
					Environment.Exit(0);
				}
			}

			//Open IPC channel to communicate with main app instance.
			if (!GetIsAnyRunAloneMode())
			{
				// Activator.GetObject only builds a proxy; setting Initializing is the first
				// remote call, so an unreachable main instance surfaces here and is logged.
				try
				{
					_channel = new System.Runtime.Remoting.Channels.Ipc.IpcClientChannel();
					System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(_channel, false);
					_ipcData =
						(IPCData)Activator.GetObject(typeof(IPCData),
							"ipc://" + AppData.GetChannelName() + "/IXDEVOServerMethods");
					_ipcData.Initializing = false;
				}
				catch (Exception ex)
				{
					ErrorLog.Instance.Add(new ErrorLogItem(ex));
				}
			}
			// Recreated so the watcher holds the IPC proxy obtained above.
			_watcher = new Watcher(_session, _ipcData, GetIsRunAloneModeForWatcher());

			//Registers the shutting down event from the watcher class.
			ShutdownWatcher.Instance.OnShuttingDown += (s, e) => { _terminate = true; };
			System.Windows.Forms.Application.ApplicationExit += Application_ApplicationExit;

			// Timers start last, once sessions, IPC and watcher are in place.
			tmrMutex.Enabled = true;
			tmrMain.Enabled = true;
		}

		/// <summary>
		/// True when any stage is fixed by a command-line task rather than by the main instance.
		/// </summary>
		private bool GetIsAnyRunAloneMode()
		{
			return GetIsRunAloneModeForReportGenerator() ||
				GetIsRunAloneModeForWatcher() ||
				GetIsRunAloneModeForProcessor() ||
				GetIsRunAloneModeForPostProcessor() ||
				GetIsRunAloneModeForLinkEditor() ||
				GetIsRunAloneModeForFullyReadFoldersUpdate();
		}

		private bool GetIsRunAloneModeForReportGenerator()
		{
			return _runAloneModeForReportGenerator;
		}

		private bool GetIsRunAloneModeForProcessor()
		{
			return _runAloneModeForProcessor;
		}

		private bool GetIsRunAloneModeForPostProcessor()
		{
			return _runAloneModeForPostProcessor;
		}

		private bool GetIsRunAloneModeForWatcher()
		{
			return _runAloneModeForWatcher;
		}

		private bool GetIsRunAloneModeForLinkEditor()
		{
			return _runAloneModeForLinkEditor;
		}

		private bool GetIsRunAloneModeForFullyReadFoldersUpdate()
		{
			return _runAloneModeForFullyReadFoldersUpdate;
		}

		/// <summary>
		/// Order of checks decides priority when several flags are set, e.g. report generator
		/// before processor. Without any flag the state is read remotely from _ipcData, which must
		/// then be non-null.
		/// </summary>
		private IPCData.ExecutionStates GetNextExecutionStatus()
		{
			if (GetIsRunAloneModeForReportGenerator())
				return IPCData.ExecutionStates.ReportGenerationAfterPause;
			if (GetIsRunAloneModeForProcessor())
				return IPCData.ExecutionStates.ProcessingAfterPause;
			if (GetIsRunAloneModeForPostProcessor())
				return IPCData.ExecutionStates.PostProcessingAfterPause;
			if (GetIsRunAloneModeForWatcher())
				return IPCData.ExecutionStates.NewCreatedCheck;
			if (GetIsRunAloneModeForLinkEditor())
				return IPCData.ExecutionStates.LinkEditingAfterPause;

			return _ipcData.ExecutionStatus;
		}

		/// <summary>
		/// Runs at most one stage per tick, chosen from the shared state, then writes the follow-up
		/// state for the main instance. The timer is disabled for the duration, so the next tick
		/// comes one interval after the stage finishes.
		/// </summary>
		void tmrMain_Tick(object sender, EventArgs e)
		{
			tmrMain.Enabled = false;
			_processing = true;
			// Counters are reset and options reloaded each tick; any remote failure here is
			// ignored so the stage still runs.
			if (!GetIsAnyRunAloneMode() && _ipcData != null)
			{
				try
				{
					_ipcData.ProcessorCurrentCount = 0;
					_ipcData.WatcherCurrentCount = 0;
					ReloadOptionsIfNeeded();
				}
				catch
				{
					// ignored
				}
			}
			try
			{
				if (_terminate)
					System.Windows.Forms.Application.Exit();
				else
				{
					try
					{
						//Starts link editor
						if (GetNextExecutionStatus() == IPCData.ExecutionStates.LinkEditingAfterPause)
						{
							try
							{
								RunLinkEditor();
							}
							catch (Exception ex)
							{
								ErrorLog.Instance.Add(new ErrorLogItem(ex));
							}
							if (!GetIsRunAloneModeForLinkEditor())
							{
								// After link editing the main instance is told the run finished
								// and put to Sleeping.
								_ipcData.LastRegularCheckOrProcessing = DateTime.Now;
								_ipcData.PostProcessingFinished = true;
								_ipcData.ExecutionStatus = IPCData.ExecutionStates.Sleeping;
							}
						}
						//Starts fully read folder update
						else if (GetNextExecutionStatus() == IPCData.ExecutionStates.FullyReadFoldersUpdateAfterPause)
						{
							try
							{
								RunFullyReadFoldersUpdate();
							}
							catch (Exception ex)
							{
								ErrorLog.Instance.Add(new ErrorLogItem(ex));
							}
							if (!GetIsRunAloneModeForFullyReadFoldersUpdate())
							{
								_ipcData.ExecutionStatus = IPCData.ExecutionStates.FullyReadFoldersUpdateAfterRun;
							}
						}
						//Starts report generation
						else if (GetNextExecutionStatus() == IPCData.ExecutionStates.ReportGenerationAfterPause)
						{
							try
							{
								// Report settings come from the main instance; Outlook and session
								// are passed as null here.
								ReportGenerator.Instance.GenerateReport(_ipcData.ReportSettings, null, null);
								OutlookHelper.Collect();
							}
							catch (Exception ex)
							{
								ErrorLog.Instance.Add(new ErrorLogItem(ex));
							}
							if (!GetIsRunAloneModeForReportGenerator())
							{
								_ipcData.ExecutionStatus = IPCData.ExecutionStates.ReportGenerationAfterRun;
							}
						}
						//Starts processor
						else if (GetNextExecutionStatus() == IPCData.ExecutionStates.ProcessingAfterPause)
						{
							try
							{
								if (!GetIsRunAloneModeForProcessor())
								{
									_ipcData.LastRegularCheckOrProcessing = DateTime.Now;
								}
								//This happens only every now and then, since that can take a long time
								if ((DateTime.Now - _lastSubsequentReplacementPerformed).TotalHours > 2)
								{
									PerformSubsequentReplacement();
									OutlookHelper.Collect();
									_lastSubsequentReplacementPerformed = DateTime.Now;
								}
								// Outside processing hours GetNewItemsAvailable is not called, so
								// its stored timestamp is not updated then.
								if (Options.Instance.BusinessHours.GetIsWithinProcessingHours() && GetNewItemsAvailable())
								{
									RunProcessor(CysaVik.ProcessedItem.ItemProcessType.Regular);
									OutlookHelper.Collect();
									//ExportChangedOrNewItems only on success, if temporary file writing fails it will be written the next time
									EmailInfos.Instance.ExportChangedOrNewItems();
									OutlookHelper.Collect();
									Thread.Sleep(1000);
								}
							}
							catch (Exception ex)
							{
								ErrorLog.Instance.Add(new ErrorLogItem(ex));
							}
							// The follow-up state is written even when the stage threw, so the
							// main instance is not left waiting.
							if (!GetIsRunAloneModeForProcessor())
							{
								_ipcData.ExecutionStatus = IPCData.ExecutionStates.ProcessingAfterRun;
							}
						}
						//Starts post processor
						else if (GetNextExecutionStatus() == IPCData.ExecutionStates.PostProcessingAfterPause)
						{
							try
							{
								RunProcessor(CysaVik.ProcessedItem.ItemProcessType.Subsequent);
								OutlookHelper.Collect();

								//ExportChangedOrNewItems only on success, if temporary file writing fails it will be written the next time
								EmailInfos.Instance.ExportChangedOrNewItems();
								OutlookHelper.Collect();
								Thread.Sleep(1000);
							}
							catch (Exception ex)
							{
								ErrorLog.Instance.Add(new ErrorLogItem(ex));
							}
							if (!GetIsRunAloneModeForPostProcessor())
							{
								_ipcData.LastRegularCheckOrProcessing = DateTime.Now;
								_ipcData.ExecutionStatus = IPCData.ExecutionStates.PostProcessingAfterRun;
							}
						}
						//Starts watcher
						else if ((GetNextExecutionStatus() == IPCData.ExecutionStates.QuickNewCreatedCheck) ||
								(GetNextExecutionStatus() == IPCData.ExecutionStates.NewCreatedCheck))
						{
							if (!GetIsRunAloneModeForWatcher())
							{
								_ipcData.LastRegularCheckOrProcessing = DateTime.Now;
							}
							try
							{
								RunWatcher();
								OutlookHelper.Collect();
							}
							catch (Exception ex)
							{
								ErrorLog.Instance.Add(new ErrorLogItem(ex));
							}
							if (!GetIsRunAloneModeForWatcher())
							{
								// Reads the state again after the run. A quick check hands over to
								// processing and records only LastQuickCheck; any other check goes
								// to report generation and records both check times.
								if (_ipcData.ExecutionStatus == IPCData.ExecutionStates.QuickNewCreatedCheck)
								{
									_ipcData.ExecutionStatus = IPCData.ExecutionStates.ProcessingAfterWatching;
									_ipcData.LastQuickCheck = DateTime.Now;
								}
								else
								{
									_ipcData.ExecutionStatus = IPCData.ExecutionStates.ReportGenerationAfterWatching;
									_ipcData.LastQuickCheck = DateTime.Now;
									_ipcData.LastFullCheck = DateTime.Now;
								}
							}
						}

						//Starts report auto generation
						if ((DateTime.Now - _lastReportAutoGenerationCheck).TotalMinutes >= 5) //i.e. every 5 minutes
						{
							CheckReportAutoGeneration();
							OutlookHelper.Collect();
							_lastReportAutoGenerationCheck = DateTime.Now;
						}
					}
					catch (Exception ex)
					{
						ErrorLog.Instance.Add(new ErrorLogItem(ex));
					}
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Instance.Add(new ErrorLogItem(ex));
			}
			_processing = false;
			tmrMain.Enabled = true;
		}
		
		/// <summary>
		/// Collects each profile's active flag, checked folders and subfolder setting, and has
		/// FullyReadFolders remove entries against them before saving.
		/// </summary>
		private void RunFullyReadFoldersUpdate()
		{
			var profiles = Profiles.Load();
			var folderInfos = new List<(bool Active, List<string> checkedFoldersList, bool includingSubFolders)>();
			profiles.List.ForEach(p => { folderInfos.Add((p.Active, p.FolderManager.CheckedFoldersList, p.FolderManager.IncludingSubFolders)); });
			var fullyReadFolders = FullyReadFolders.Load();
			fullyReadFolders.Remove(folderInfos);
			fullyReadFolders.Save();
		}

		void CheckReportAutoGeneration()
		{
			try
			{
				var reportReminders = new ReportHelper(null).GetAutoGeneratedReportsToSend();
				if (reportReminders.Any())
				{
					var outlookApp = GetOutlookApplication();
					if (outlookApp != null)
					{
						foreach (var reportSettings in reportReminders)
						{
							ReportGenerator.Instance.GenerateReport(reportSettings, outlookApp, _session);
						}
						ReportHelper.WriteLastSentTime(DateTime.Now);

						if (_session != null)
							_session.MAPIOBJECT = null;

						if (_sessionForThread != null)
							_sessionForThread.MAPIOBJECT = null;
					}
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Instance.Add(new ErrorLogItem(ex));
			}
		}
		
		/// <summary>
		/// Prepares and runs processor or post processor.
		/// </summary>
		/// <param name="processType">Post Processing or regular.</param>
		void RunProcessor(CysaVik.ProcessedItem.ItemProcessType processType)
		{
			Application outlookApp = GetOutlookApplication();
			if (outlookApp != null && ((processType == CysaVik.ProcessedItem.ItemProcessType.Regular && _newItems.Any()) ||
				processType == CysaVik.ProcessedItem.ItemProcessType.Subsequent))
			{
				if (processType == CysaVik.ProcessedItem.ItemProcessType.Regular)
				{
					new Processor(outlookApp, _session, _sessionForThread, _ipcData, _newItems, GetIsRunAloneModeForProcessor()).ProcessItems();
				}
				else
				{
					new PostProcessor(outlookApp, _session, _sessionForThread, _ipcData, GetIsRunAloneModeForPostProcessor()).ProcessItems();
				}

				//We don't need this word instance anymore
				ProcessMonitor.ExitWord();

				if (_session != null)
					_session.MAPIOBJECT = null;

				if (_sessionForThread != null)
					_sessionForThread.MAPIOBJECT = null;
			}
		}

		/// <summary>
		/// Prepares and runs watcher.
		/// </summary>
		void RunWatcher()
		{
			bool outlookWasOpen = false;
			Application GetActiveOutlookInstance()
			{
				Application instance = null;
				try
				{
					instance = new Application();
					// Waits three seconds after creating the instance before it is used.
					Thread.Sleep(3000);
				}
				catch (Exception ex)
				{
					// Error 0x800401E3 (MK_E_UNAVAILABLE) is not logged; the instance stays null
					// and the fallback below is used.
					if (ex.HResult != unchecked((int)0x800401E3))
						ErrorLog.Instance.Add(new ErrorLogItem(ex));
				}
				outlookWasOpen = instance != null;
				return instance;
			}
			// When the first attempt succeeds, GetOutlookApplication is not called, so the RDO
			// sessions are not attached in this method.
			Application outlookApp = GetActiveOutlookInstance() ?? GetOutlookApplication();

			if (outlookApp != null)
			{
				// A quick check reads only recent mail; every other state reads the folders in full.
				Watcher.InspectionScopes inspectionScope =
					GetNextExecutionStatus() == IPCData.ExecutionStates.QuickNewCreatedCheck
						? Watcher.InspectionScopes.Quick
						: Watcher.InspectionScopes.Full;

				_newItems = _watcher.CheckForNewEmails(outlookApp, inspectionScope, outlookWasOpen);

				if (_session != null)
					_session.MAPIOBJECT = null;

				if (_sessionForThread != null)
					_sessionForThread.MAPIOBJECT = null;
			}
		}

		void RunLinkEditor()
		{
			if (Options.Instance.Outlook.UseRedemption)
			{
				CysaVik.LinkFiles.LinkEditor linkEditor = new CysaVik.LinkFiles.LinkEditorRDO(_ipcData);
				linkEditor.Process();
			}
			else
			{
				CysaVik.LinkFiles.LinkEditor linkEditor = new CysaVik.LinkFiles.LinkEditorO(_ipcData);
				linkEditor.Process();
			}
		}

		/// <summary>
		/// In own instance mode this will always start a new Outlook instance.
		/// Otherwise it will use open application and if not found, start other mode.
		/// In other modes Outlook will not start if it is not already.
		/// </summary>
		private Application GetOutlookApplication()
		{
			// Returns an Outlook instance or null, and on success attaches its MAPIOBJECT to both
			// RDO sessions so Redemption code works on the same logon.
			Application outlookApp = null;
			bool outlookWasOpen = false;

			try
			{
				if (Options.Instance.Outlook.UseOwnOutlookInstance)
				{
					//create new outlook instance
					outlookApp = new Application();
				}
				else
				{
					//get active outlook session if open
					
					outlookApp = new Application();
					// True whenever creating the instance did not throw.
					outlookWasOpen = outlookApp != null;
				}
			}
			catch (Exception ex)
			{
				//explicitly ignore error 0x800401E3: Operation unavailable (Exception from HRESULT: 0x800401E3 (MK_E_UNAVAILABLE))
				if (ex.HResult != unchecked((int)0x800401E3))
					ErrorLog.Instance.Add(new ErrorLogItem(ex));
			}

			//if we are not in activ outlook mode prepare auto mode
			if (outlookApp == null && !outlookWasOpen && Options.Instance.Outlook.UseAutoModus)
			{
				try
				{
					//start new outlook instance
					outlookApp = new Application();
				}
				catch (Exception ex)
				{
					ErrorLog.Instance.Add(new ErrorLogItem(ex));
				}
			}

			// The three-second wait happens even when no instance was obtained.
			Thread.Sleep(3000);

			if (outlookApp?.Session != null)
			{
				if (_session != null && _sessionForThread != null)
				{
					try
					{
						//passing mapiobject handle and new logon to rdosession
						_session.MAPIOBJECT = outlookApp.Session.MAPIOBJECT;
						_sessionForThread.MAPIOBJECT = outlookApp.Session.MAPIOBJECT;
					}
					catch (Exception ex)
					{
						// On failure both sessions are dropped to null, so later calls skip
						// attaching and later stages receive null sessions.
						_session.MAPIOBJECT = null;
						_sessionForThread.MAPIOBJECT = null;
						_session = null;
						_sessionForThread = null;
						ErrorLog.Instance.Add(new ErrorLogItem(ex));
					}
				}
			}
			return outlookApp;
		}

		/// <summary>
		/// In processor run-alone mode this always reports new items. Otherwise the first call
		/// reports true and stores the timestamp; later calls report true only when it changed,
		/// e.g. stored 100 and read 100 gives false, read 105 gives true.
		/// </summary>
		private bool GetNewItemsAvailable()
		{
			bool resultNewItemsAvailable = true;
			if (!GetIsRunAloneModeForProcessor())
			{
				long newTimeStamp = _ipcData.LastReceived;
				if (_firstCheck)
					_firstCheck = false;
				else
					resultNewItemsAvailable = newTimeStamp != _lastTimeStamp;
				_lastTimeStamp = newTimeStamp;
			}

			return resultNewItemsAvailable;
		}

		/// <summary>
		/// Reloads Options only when the main instance's change stamp differs from the one last
		/// applied; errors are logged and the old options kept.
		/// </summary>
		private void ReloadOptionsIfNeeded()
		{
			try
			{
				if (_ipcData.LastOptionsChanged != _lastOptionsChanged)
				{
					_lastOptionsChanged = _ipcData.LastOptionsChanged;
					Options.Instance.Reload();
				}
			}
			catch (Exception e)
			{
				ErrorLog.Instance.Add(new ErrorLogItem(e));
			}
		}

		/// <summary>
		/// Needed if there is a known attachment naming convention (i.e. replacement tag)
		/// used which is based on a <see cref="ProcessedItem" />. This will find information
		/// of <see cref="ProcessedItem" /> which need a subsequent replacement and perform it.
		/// </summary>
		private void PerformSubsequentReplacement()
		{
			Application outlookApp = null;
			Profiles profiles = Profiles.Load();
			bool someProcessed = false;
			foreach (EmailInfo emailInfo in EmailInfos.Instance.GetEmailInfosEnumerated(true))
			{
				// Selects items of a non-default profile whose save-attachment tasks all have a
				// status other than None (an empty list counts as done) and that still have an
				// unreplaced replace task with status None.
				var pis = emailInfo.ProcessedItems.Where(p =>
				{
					if (p.ProfileId != ProcessedItem.cDefaultProfileId)
					{
						if (p.DataListSaveAttachments.All(t => t.ProcessStatus != TaskProcessStatus.None))
							return p.DataListReplaceAttachments.Any(t => !t.Replaced && t.ProcessStatus == TaskProcessStatus.None);
					}
					return false;
				}).ToList();

				var taskDataReplaceAttachments = new List<TaskDataReplaceAttachments>();
				foreach (var processedItem in pis)
				{
					//we need to have the current state (maybe postponment information was changed)
					var profile = profiles.List.FirstOrDefault(p => p.Id == processedItem.ProfileId && p.Active &&
						p.EmailManager.ReplaceExtractedAttachments && p.EmailManager.ReplacementPostponement > 0 &&
						DateTime.Now > processedItem.ProcessedDate.AddDays(p.EmailManager.ReplacementPostponement));

					if (profile != null)
					{
						taskDataReplaceAttachments.AddRange(processedItem.DataListReplaceAttachments.Where(
							t => !t.Replaced && t.ProcessStatus == TaskProcessStatus.None));
					}
				}
				if (taskDataReplaceAttachments.Any())
				{
					// Outlook is obtained lazily, once for all items. If it is unavailable the
					// method returns without reaching the final flush.
					if (outlookApp == null)
					{
						outlookApp = GetOutlookApplication();
						if (outlookApp == null)
							return;
					}
					EmailManager.ReplaceExtractedAttachmentsPostponed(outlookApp, emailInfo, taskDataReplaceAttachments);
					EmailInfos.Instance.AddOrUpdate(emailInfo);
					OutlookHelper.Collect();
					taskDataReplaceAttachments.Clear();
					someProcessed = true;
				}
			}
			// Flushes the stored email infos once, and only when at least one item was changed.
			if (someProcessed)
				EmailInfos.Instance.Flush();
		}

		void frmMain_VisibleChanged(object sender, EventArgs e)
		{
			// Hides the form again whenever it becomes visible.
			Visible = false;
		}

		/// <summary>
		/// Watches for the end of the main application once per second. In watcher, processor or
		/// post processor run-alone mode it returns without re-enabling itself, so it stops for
		/// good.
		/// </summary>
		void tmrMutex_Tick(object sender, EventArgs e)
		{
			tmrMutex.Enabled = false;
			if (GetIsRunAloneModeForWatcher() || GetIsRunAloneModeForProcessor()
				|| GetIsRunAloneModeForPostProcessor())
				return;
			try
			{
				//Exits if the main application has closed
				using (var mutex = new Mutex(false,
					@"Local\IxvidexSoftware.AutomaticEmailProcessor.exe"))
				{
					// Acquiring the named mutex within 100 ms means no other process holds it,
					// which this code treats as the main application having closed.
					if (mutex.WaitOne(100, true))
					{
						_terminate = true;
						if (!_processing)
							System.Windows.Forms.Application.Exit();
					}
				}
				bool shutDownProcesses;
				try
				{
					// Any failure reading the flag, including a null proxy or a lost connection,
					// counts as a shutdown request.
					shutDownProcesses = _ipcData.ShutDownProcesses;
				}
				catch
				{
					shutDownProcesses = true;
				}
				if (shutDownProcesses)
				{
					_terminate = true;
					if (!_processing)
						System.Windows.Forms.Application.Exit();
				}
			}
			catch //No exception handling necessary. We only want to know if exit is true
			{
				// ignored
			}
			// The timer keeps running only until termination is decided.
			tmrMutex.Enabled = !_terminate;
		}

		/// <summary>
		/// Collects COM objects before and after closing Word and unregistering the IPC channel;
		/// errors are logged so exit proceeds.
		/// </summary>
		void Application_ApplicationExit(object sender, EventArgs e)
		{
			try
			{
				OutlookHelper.Collect();
				ProcessMonitor.ExitWord();
				if (_channel != null)
					System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(_channel);
				OutlookHelper.Collect();
			}
			catch (Exception ex)
			{
				ErrorLog.Instance.Add(new ErrorLogItem(ex));
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Both timers tick every 1000 ms and start disabled until the constructor enables them;
		/// the form is zero-opacity and kept out of the taskbar.
		/// </summary>
		void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			tmrMain = new Timer(components);
			tmrMutex = new Timer(components);
			SuspendLayout();
			// 
			// tmrMain
			// 
			tmrMain.Interval = 1000;
			tmrMain.Tick += tmrMain_Tick;
			// 
			// tmrMutex
			// 
			tmrMutex.Interval = 1000;
			tmrMutex.Tick += tmrMutex_Tick;
			// 
			// frmMain
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(120, 14);
			Name = "frmMain";
			Opacity = 0D;
			ShowInTaskbar = false;
			Text = "IXDEVOProcessor";
			VisibleChanged += frmMain_VisibleChanged;
			ResumeLayout(false);
		}
	}
}
