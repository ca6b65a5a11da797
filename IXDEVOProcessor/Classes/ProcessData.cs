/*
 * Holds the state of one processing run over Outlook mail and records what each profile's tasks
 * did to the current mail. The constructor picks the profiles, which are the active ones for a
 * regular run or those saved in the catch-up info for a subsequent run. It replaces user
 * placeholders in each profile's checked folders, then resolves folder paths through Redemption or
 * the Outlook object model. Per mail, callers set EmailInfo and ProcessedDate. AfterTaskFinished
 * and CheckIfAttachmentCountMatches then add task data to processed items keyed by profile and
 * ProcessedDate, and the Get methods, notifications and run-once program execution read those
 * items back.
 */
using Decryption.Version3;
using Esent.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using System.Threading;
using CysaVik;
using CysaVik.Classes;

namespace IXDEVOProcessor.Classes
{
	public partial class ProcessData
	{
		/// <summary>
		/// Taken from the Outlook application in the constructor. GetOutlookNameSpace hands out
		/// this same object after probing it.
		/// </summary>
		private NameSpace _outlookNameSpace;

		public System.Collections.Generic.List<CysaVik.Profile> Profiles { get; set; }

		public CysaVik.IPCData IPCData { get; set; }

		public CysaVik.ProfileStatusses ProfileStatusses { get; set; }

		public bool TestMode { get; set; }

		public bool Valid { get; private set; }

		public Decryption.Version3.Editions Edition { get; set; }

		public bool IsShuttingDown => CysaVik.ShutdownWatcher.Instance.IsShuttingDown;

		public CysaVik.ProcessedItem.ItemProcessType ProcessType { get; set; }

		public System.DateTime ProcessedDate { get; set; }

		/// <summary>
		/// Folder paths per profile id. ReadProfilePaths fills it once in the constructor, with one
		/// entry for each selected profile.
		/// </summary>
		public System.Collections.Generic.Dictionary<System.Int32, System.Collections.Generic.List<System.String>> ProfilePaths { get; set; }

		public System.Collections.Generic.List<CysaVik.ProcessedItem> ProcessedItemsForMissingAttachmentsNotification { get; set; }

		public bool EmailWasIgnored { get; set; }
		public System.Collections.Generic.List<CysaVik.ReceivedItem> ItemsToProcess { get; set; }
		
		public Microsoft.Office.Interop.Outlook.Application OutlookApplication { get; set; }
		
		public Redemption.RDOSession Session { get; set; }
		
		public Redemption.RDOSession SessionForThread { get; set; }
		
		public CysaVik.CatchUpInfo CatchUpInfo { get; set; }
		
		public System.Collections.Generic.Dictionary<System.String, CysaVik.ExecutionManager> ExecutionManagerByProfileName { get; set; }
		
		/// <summary>
		/// AfterTaskFinished removes a profile id from this set when one of that profile's tasks
		/// ends, whatever its status.
		/// </summary>
		public System.Collections.Generic.HashSet<System.Int32> LockedProfileIds { get; set; }

		/// <summary>
		/// The record of the mail being processed; each processor sets it per mail.
		/// </summary>
		public CysaVik.EmailInfo EmailInfo { get; set; }

		/// <summary>
		/// Email managers of the profiles that processed the current mail; run after success and
		/// cleared per mail.
		/// </summary>
		public System.Collections.Generic.List<CysaVik.Classes.EmailManager> EmailManagers { get; set; } = new List<EmailManager>();

		/// <summary>
		/// Regular runs use the active profiles and the new items the watcher found. Post processing
		/// (newItems null) uses the profiles of the saved catch-up info.
		/// </summary>
		public ProcessData(Microsoft.Office.Interop.Outlook.Application outlookApplication, Redemption.RDOSession session, Redemption.RDOSession sessionForThread,
			CysaVik.IPCData ipcData, System.Collections.Generic.List<CysaVik.ReceivedItem> newItems, bool testMode, CysaVik.ProcessedItem.ItemProcessType processType)
		{
			// The sessions and the namespace must be set before ReadProfilePaths runs, because it
			// resolves paths through Session or GetOutlookNameSpace.
			OutlookApplication = outlookApplication;
			Session = session;
			SessionForThread = sessionForThread;
			IPCData = ipcData;
			TestMode = testMode;
			ProcessType = processType;
			ItemsToProcess = newItems ?? new List<ReceivedItem>();
			_outlookNameSpace = outlookApplication.GetNamespace("MAPI");

			// A subsequent run restores its saved catch-up settings. A regular run uses an empty
			// CatchUpInfo, so its LimitPeriod and dates are whatever the default instance holds.
			CatchUpInfo = processType == CysaVik.ProcessedItem.ItemProcessType.Subsequent ? CysaVik.CatchUpInfo.Load() : new CysaVik.CatchUpInfo();
			var profiles = CysaVik.Profiles.Load().List;
			// A subsequent run whose catch-up info has no profile ids falls back to the active
			// profiles, just like a regular run.
			Profiles = processType == CysaVik.ProcessedItem.ItemProcessType.Subsequent && CatchUpInfo.ProfileIDs != null
				? profiles.Where(p => CatchUpInfo.ProfileIDs.Contains(p.Id)).ToList()
				: profiles.Where(p => p.Active).ToList();

			// Placeholders must be expanded before ReadProfilePaths reads the checked folders.
			// ProfilePaths.Add throws if two selected profiles share an id.
			ExpandProfilePaths();
			ProfilePaths = new Dictionary<int, List<string>>();
			ReadProfilePaths();

			LockedProfileIds = new HashSet<int>();
			ExecutionManagerByProfileName = new Dictionary<string, ExecutionManager>();
			ProfileStatusses = CysaVik.ProfileStatusses.Load();

			// The edition comes from a file that the manager parses from the app data directory.
			var aeplManager = new Decryption.AEPLManager();
			aeplManager.ParseFileContent(CysaVik.AppData.GetAppDataDirectory());
			Edition = aeplManager.Edition;
		}

		/// <summary>
		/// Probes the namespace by reading its Session property up to 10 times. Only the last
		/// failed attempt is logged. A failed attempt waits one second only when the exception
		/// message contains the given code text, and otherwise retries at once. The same namespace
		/// object is returned whether or not any probe succeeded.
		/// </summary>
		public Microsoft.Office.Interop.Outlook.NameSpace GetOutlookNameSpace()
		{
			var i = 0;
			var maxTries = 10;
			while (i++ < maxTries)
			{
				try
				{
					var session = _outlookNameSpace.Session;
				}
				catch (System.Exception ex)
				{
					if (i == maxTries)
					{
						CysaVik.ErrorLog.Instance.Add(new CysaVik.ErrorLogItem(ex, ""));
					}

					if (ex.Message.Contains("0x800706B"))
					{
						Thread.Sleep(1000);
					}
				}
			}

			return _outlookNameSpace;
		}

		/// <summary>
		/// Rewrites each checked folder entry in place. Every "&lt;name&gt;" placeholder is
		/// replaced by the matching current user value. Any exception is logged and stops expansion
		/// for all remaining entries and profiles.
		/// </summary>
		private void ExpandProfilePaths()
		{
			try
			{
				foreach (var profile in Profiles)
				{
					for (var i = 0; i < profile.FolderManager.CheckedFoldersList.Count; i++)
					{
						profile.FolderManager.CheckedFoldersList[i] =

							profile.FolderManager.CheckedFoldersList[i].
								Replace(string.Format("<{0}>", CysaVik.UserInfo.Placeholders.DefaultEmailAddress), CysaVik.UserInfo.Instance.DefaultEmailAddress).
								Replace(string.Format("<{0}>", CysaVik.UserInfo.Placeholders.UserName), CysaVik.UserInfo.Instance.UserName).
								Replace(string.Format("<{0}>", CysaVik.UserInfo.Placeholders.CurrentName), CysaVik.UserInfo.Instance.CurrentName).
								Replace(string.Format("<{0}>", CysaVik.UserInfo.Placeholders.CurrentEmailAddress), CysaVik.UserInfo.Instance.CurrentEmailAddress);
					}
				}
			}
			catch (System.Exception ex)
			{
				CysaVik.ErrorLog.Instance.Add(new CysaVik.ErrorLogItem(ex, ""));
			}
		}

		/// <summary>
		/// Each profile is resolved on its own through a one-element list. Redemption is used only
		/// when the option is on and the session has a MAPI object; otherwise the Outlook namespace
		/// is used.
		/// </summary>
		private void ReadProfilePaths()
		{
			foreach (var profile in Profiles)
			{
				var folderPaths = CysaVik.Options.Instance.Outlook.UseRedemption && Session?.MAPIOBJECT != null
					? CysaVik.SubFolderHelper.GetFolderPathsRDO(Session, new System.Collections.Generic.List<CysaVik.Profile>() { profile })
					: CysaVik.SubFolderHelper.GetFolderPathsO(GetOutlookNameSpace(), new System.Collections.Generic.List<CysaVik.Profile>() { profile });

				ProfilePaths.Add(profile.Id, folderPaths);
			}
		}

		/// <summary>
		/// A regular run stamps the regular processed date. A subsequent run stores the caught-up
		/// range: the catch-up dates when LimitPeriod is set, and otherwise the unlimited from/to
		/// constants.
		/// </summary>
		public void AddOrUpdateProfilesProcessedDate(Int32 profileId)
		{
			if (ProcessType == CysaVik.ProcessedItem.ItemProcessType.Regular)
			{
				ProfileStatusses.AddOrUpdateProfilesRegularlyProcessedDate(profileId);
			}
			else
			{
				var caughtUpFrom = CatchUpInfo.LimitPeriod
				                   	? CatchUpInfo.DateFrom
				                   	: CysaVik.ProfileStatus.cUnlimitedCaughtUpFrom;

				var caughtUpTo = CatchUpInfo.LimitPeriod
				                   	? CatchUpInfo.DateTo
				                   	: CysaVik.ProfileStatus.cUnlimitedCaughtUpTo;

				ProfileStatusses.AddOrUpdateSubsequentlyProcessedDate(profileId, caughtUpFrom, caughtUpTo);
			}
		}

		/// <summary>
		/// Looks up the item by profile id and this run's ProcessedDate. Items from earlier runs on
		/// the same EmailInfo therefore stay untouched, and a new item is appended and returned
		/// when none matches. EmailInfo must be set beforehand.
		/// </summary>
		private CysaVik.ProcessedItem GetExistingOrNewProcessedItem(CysaVik.Profile profile)
		{
			var processedItem = EmailInfo.ProcessedItems.FirstOrDefault(p => p.ProfileId == profile.Id && p.ProcessedDate == ProcessedDate);

			if (processedItem == null)
			{
				processedItem = new ProcessedItem
				{
					ProcessType = ProcessType,
					ProcessedDate = ProcessedDate,
					EmailInfoId = EmailInfo.Id,
					ProfileId = profile.Id,
					ProfileName = profile.Name
				};

				EmailInfo.ProcessedItems.Add(processedItem);
			}

			return processedItem;
		}

		/// <summary>
		/// Checks the counts of every attachment set, from the Outlook sets and the Redemption sets
		/// alike. Either argument may be null.
		/// </summary>
		public void AddTaskDataIfAttachmentIsMissing(CysaVik.Classes.TaskObjects taskObjects, EmailAttachmentSetsO emailAttachmentSetsO, EmailAttachmentSetsRDO emailAttachmentSetsRDO)
		{
			if (emailAttachmentSetsO != null)
			{
				foreach (var emailAttachmentSetO in emailAttachmentSetsO.Items)
				{
					CheckIfAttachmentCountMatches(taskObjects, emailAttachmentSetO.Attachments.Count);
				}
			}

			if (emailAttachmentSetsRDO != null)
			{
				foreach (var emailAttachmentSetRDO in emailAttachmentSetsRDO.Items)
				{
					CheckIfAttachmentCountMatches(taskObjects, emailAttachmentSetRDO.Attachments.Count);
				}
			}
		}

		/// <summary>
		/// Only profiles with an attachment-count reply or a missing-attachment notification are
		/// considered, and only when they watch the mail's folder and their filter accepts the
		/// mail. A processed item is created for each such profile even if neither rule below adds
		/// task data.
		/// </summary>
		private void CheckIfAttachmentCountMatches(CysaVik.Classes.TaskObjects taskObjects, int attachmentCount)
		{
			foreach (var profile in Profiles.Where(p => p.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Active ||
			                                            p.Notification.NotifyOnMissingAttachments).Where(p => p.FolderManager.CheckedFoldersList.Contains(taskObjects.EmailFolderPath) && p.Filter.IsValidMail(taskObjects.EmailInfo)))
			{
				var processedItem = GetExistingOrNewProcessedItem(profile);

				// The reply is queued when the profile's own count filter judges the count wrong,
				// so it may also fire for nonzero counts.
				if (profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Active &&
				    profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Filter.GetIsIncorrectAttachmentCount(attachmentCount))
				{
					var notify = new CysaVik.TaskDataNotify
					{
						Type = TaskDataNotify.Types.Reply,
						NotificationType = TaskDataNotify.NotificationTypes.AttachmentCountIsIncorrect
					};

					processedItem.AddTaskData(notify);
				}

				// The missing-attachment notice needs exactly zero attachments. Mails whose
				// subject starts with the status prefix or the report prefix are excluded.
				if (attachmentCount == 0 &&
				    profile.Notification.NotifyOnMissingAttachments &&
				    !EmailInfo.Subject.StartsWith(SharedGlobalStrings.IXDEVOStatus + ": ") &&
				    !EmailInfo.Subject.StartsWith("IXDEVO " + SharedGlobalStrings.Bericht))
				{
					var notify = new CysaVik.TaskDataNotify
					{
						Type = TaskDataNotify.Types.Notify,
						NotificationType = TaskDataNotify.NotificationTypes.AttachmentIsMissing
					};

					processedItem.AddTaskData(notify);
				}
			}
		}

		/// <summary>
		/// Called once per finished task with its task data, whose members are resolved at runtime
		/// through dynamic. It may start external programs, queue run-once programs, register the
		/// profile's email manager, play a sound and update the profile status. It then records the
		/// task data, or a no-match notice, on the profile's processed item for this run.
		/// </summary>
		public void AfterTaskFinished(CysaVik.Classes.TaskObjects taskObjects, dynamic taskData)
		{
			var profile = taskObjects.Profile;
			CysaVik.Classes.TaskDataReplaceAttachments taskDataReplaceAttachments = null;
			// Read before the program run below adds its task data to the processed item.
			var isFirstForProfile = !EmailInfo.ProcessedItems.Any(p => p.ProfileId == profile.Id && p.ProcessedDate == ProcessedDate);
			
			LockedProfileIds.Remove(profile.Id);

			if (taskData.ProcessStatus == CysaVik.TaskData.TaskProcessStatus.Success)
			{
				// A successful save task with a configured program either runs it now for this
				// file, or, when RunOnlyOnce is set, defers it to
				// SubsequentlyRunExecutionManagers.
				var taskDataSaveAttachments = taskData as CysaVik.TaskDataSaveAttachments;
				if (taskDataSaveAttachments != null && taskObjects.Profile.TaskSaveAttachments.ExecutionManager.RunProgram)
				{
					var executionManager = taskObjects.Profile.TaskSaveAttachments.ExecutionManager;
					if (executionManager.RunOnlyOnce)
					{
						// The key holds one manager per profile name and task kind. Later tasks of
						// the same profile find the key present and leave the first registered
						// manager in place.
						var key = taskObjects.Profile.Name + "_SaveAttachments";

						if (!ExecutionManagerByProfileName.ContainsKey(key))
						{
							ExecutionManagerByProfileName.Add(key, executionManager);
						}
					}
					else
					{
						var taskDataFurtherProcess = new CysaVik.Classes.TaskDataFurtherProcess
													 	{
															FullPath = taskDataSaveAttachments.FullPath,
															Target = CysaVik.Classes.TaskDataFurtherProcess.FurtherProcessTargets.Attachment
													 	};

						// Runs the program right away on the saved path and records the run on the
						// profile's item. This creates that item before the general recording step
						// below.
						taskObjects.Profile.TaskSaveAttachments.ExecutionManager.ExecuteRunProgram(taskDataFurtherProcess);
						GetExistingOrNewProcessedItem(profile).AddTaskData(taskDataFurtherProcess);
					}
				}
				else
				{
					var taskDataSaveEmails = taskData as CysaVik.TaskDataSaveEmails;
					if (taskDataSaveEmails != null && taskObjects.Profile.TaskSaveEmails.ExecutionManager.RunProgram)
					{
						var executionManager = taskObjects.Profile.TaskSaveEmails.ExecutionManager;
						if (executionManager.RunOnlyOnce)
						{
							var key = taskObjects.Profile.Name + "_SaveEmails";

							if (!ExecutionManagerByProfileName.ContainsKey(key))
							{
								ExecutionManagerByProfileName.Add(key, executionManager);
							}
						}
						else
						{
							var taskDataFurtherProcess = new CysaVik.Classes.TaskDataFurtherProcess
															{
																FullPath = taskDataSaveEmails.FullPath,
																Target = CysaVik.Classes.TaskDataFurtherProcess.FurtherProcessTargets.Email
															};

							taskObjects.Profile.TaskSaveEmails.ExecutionManager.ExecuteRunProgram(taskDataFurtherProcess);
							GetExistingOrNewProcessedItem(profile).AddTaskData(taskDataFurtherProcess);
						}
					}
				}
			}

			// NotOverwritten counts as handled here, so the email manager is queued and the
			// profile status updated just as on success.
			if (taskData.ProcessStatus == CysaVik.TaskData.TaskProcessStatus.Success ||
				taskData.ProcessStatus == TaskData.TaskProcessStatus.NotOverwritten)
			{
				profile.EmailManager.ProfileId = profile.Id;
				profile.EmailManager.EmbeddedMessageHandling = profile.EmbeddedMessageHandling;

				this.EmailManagers.Add(profile.EmailManager);

				// The sound plays only for new-mail processing, and only when this profile had no
				// processed item for the current run before this task. It is read at the start,
				// because GetExistingOrNewProcessedItem creates the item and would suppress the sound.
				if (ProcessType == CysaVik.ProcessedItem.ItemProcessType.Regular && isFirstForProfile)
				{
					profile.Notification.ExecutePlaySound();
				}

				AddOrUpdateProfilesProcessedDate(profile.Id);

				var taskDataSaveAttachments = taskData as CysaVik.TaskDataSaveAttachments;

				// A replacement is queued only for attachments saved from the mail itself, not
				// from an embedded message, and only when the profile asks for extracted
				// attachments to be replaced.
				if (taskDataSaveAttachments != null &&
				    taskDataSaveAttachments.EmailIsEmbedded == false &&
				    profile.EmailManager.ReplaceExtractedAttachments)
				{
					taskDataReplaceAttachments = new CysaVik.Classes.TaskDataReplaceAttachments
					{
						OriginalAttachmentName = taskDataSaveAttachments.OriginalAttachmentName,
						FullPath = taskDataSaveAttachments.FullPath
					};
				}
			}

			// A processed item is created here even when a task ended with Error, so errors show up in
			// GetEmailProcessingHasErrors and in the error notifications.
			if (taskData.ProcessStatus == CysaVik.TaskData.TaskProcessStatus.Success ||
			    taskData.ProcessStatus == CysaVik.TaskData.TaskProcessStatus.Error ||
			    taskData.ProcessStatus == CysaVik.TaskData.TaskProcessStatus.NotOverwritten)
			{
				// Tries is counted only for Success, Error and NotOverwritten. NoMatch leaves it
				// unchanged.
				taskData.Tries++;
				// The replacement data goes onto the same item directly after the task data that
				// produced it.
				var processedItem = GetExistingOrNewProcessedItem(profile);
				processedItem.AddTaskData(taskData);

				if (taskDataReplaceAttachments != null)
				{
					processedItem.AddTaskData(taskDataReplaceAttachments);
				}
			}

			// The no-match notice is added only in regular runs for profiles that want it, and not
			// for mails with the status or report subject prefixes. NoMatch task data itself is
			// never stored.
			if (taskData.ProcessStatus == CysaVik.TaskData.TaskProcessStatus.NoMatch &&
			    ProcessType == CysaVik.ProcessedItem.ItemProcessType.Regular &&
			    profile.Notification.NotifyOnNoMatch &&
			    !EmailInfo.Subject.StartsWith(SharedGlobalStrings.IXDEVOStatus + ": ") &&
			    !EmailInfo.Subject.StartsWith("IXDEVO " + SharedGlobalStrings.Bericht))
			{
				var taskDataNotify = new CysaVik.TaskDataNotify
				{
					Type = TaskDataNotify.Types.Notify,
					NotificationType = TaskDataNotify.NotificationTypes.NoMatch
				};

				GetExistingOrNewProcessedItem(profile).AddTaskData(taskDataNotify);
			}
		}

		/// <summary>
		/// Runs each deferred run-once program one time, in key order. For example, "A_SaveEmails"
		/// runs before "B_SaveAttachments".
		/// </summary>
		public void SubsequentlyRunExecutionManagers()
		{
			ExecutionManagerByProfileName.Keys.OrderBy(k => k).Select(k => ExecutionManagerByProfileName[k]).ToList().ForEach(e => e.ExecuteSubsequentlyRunProgram());
		}

		/// <summary>
		/// Sends one error mail to the recipient named most often across the profiles that notify
		/// on error. For example, "x,y" and "x" pick x, with a count of 2. On a tie the
		/// earliest-counted recipient wins, because the descending sort is stable. With no
		/// recipients nothing is sent.
		/// </summary>
		public void SendNotificationDecryptionFailed(CysaVik.ProcessedItem processedItem)
		{
			var recipients = new System.Collections.Generic.Dictionary<System.String, System.Int32>();

			foreach (var profile in Profiles.FindAll(p => p.Notification.NotifyOnError))
			{
				foreach (var recipient in profile.Notification.RecipientsOnError.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList())
				{
					if (!recipients.ContainsKey(recipient)) { recipients.Add(recipient, 1); }
					else { recipients[recipient]++; }
				}
			}

			if (!recipients.Any()) { return; }
			
			var mailRecipient = recipients.OrderByDescending(p => p.Value).First().Key;

			// The profile name is set to a placeholder only while the mail is built, because the
			// failure belongs to no single profile, and it is cleared afterwards.
			processedItem.ProfileName = " - ";
			CysaVik.Classes.Notification.SendMail(processedItem, OutlookApplication, CysaVik.TaskDataNotify.NotificationTypes.Error, mailRecipient);
			processedItem.ProfileName = null;
		}

		/// <summary>
		/// Goes through this instance's current processed items but looks up profiles in the passed
		/// instance. Items whose profile is not found there send nothing.
		/// </summary>
		public void SendNotifications(ProcessData processData)
		{
			foreach (var processedItem in GetCurrentProcessedItemsAsList())
			{
				var profile = processData.Profiles.FirstOrDefault(p => p.Id == processedItem.ProfileId);

				if (profile != null)
				{
					// GetProcessStatus returns a single status, so a success mail and an error
					// mail never go out together for one item. The no-match and missing-attachment
					// mails can accompany either one.
					var isSuccessful = processedItem.GetProcessStatus() == CysaVik.TaskData.TaskProcessStatus.Success;
					var hasErrors = processedItem.GetProcessStatus() == CysaVik.TaskData.TaskProcessStatus.Error;
					var isNoMatchNotification = processedItem.DataListNotify.Any(t => t.Type == TaskDataNotify.Types.Notify && t.NotificationType == TaskDataNotify.NotificationTypes.NoMatch);
					var isMissingAttachmentsNotification = processedItem.DataListNotify.Any(t => t.Type == TaskDataNotify.Types.Notify && t.NotificationType == TaskDataNotify.NotificationTypes.AttachmentIsMissing);

					var shouldSendSuccessful = profile.Notification.NotifyOnSuccess && isSuccessful;
					var shouldSendError = profile.Notification.NotifyOnError && hasErrors;
					var shouldSendNoMatch = profile.Notification.NotifyOnNoMatch && isNoMatchNotification;
					var shouldSendMissingAttachments = profile.Notification.NotifyOnMissingAttachments && isMissingAttachmentsNotification;

					if (shouldSendSuccessful)
					{
						profile.Notification.SendMail(processedItem, processData.OutlookApplication, CysaVik.TaskDataNotify.NotificationTypes.Success);
					}

					if (shouldSendError)
					{
						profile.Notification.SendMail(processedItem, processData.OutlookApplication, CysaVik.TaskDataNotify.NotificationTypes.Error);
					}

					if (shouldSendNoMatch)
					{
						profile.Notification.SendMail(processedItem, processData.OutlookApplication, CysaVik.TaskDataNotify.NotificationTypes.NoMatch);
					}

					if (shouldSendMissingAttachments)
					{
						profile.Notification.SendMail(processedItem, processData.OutlookApplication, CysaVik.TaskDataNotify.NotificationTypes.AttachmentIsMissing);
					}
				}
			}
		}

		public void DelaySubsequentProcessing()
		{
			var i = CysaVik.Options.Instance.Processing.PauseUntilProcessingNextMessage;
			// Waits up to the configured number of seconds, checking once per second. A cancel
			// request (not in test mode, which has no main app) or a shutdown ends the wait early.
			// A value of 0 or less means no wait.
			while ((TestMode || !IPCData.CancelPostProcessing) && !IsShuttingDown && i-- > 0) { Thread.Sleep(1000); }
		}

		public void DelayRegularProcessing()
		{
			// Unlike DelaySubsequentProcessing, only a shutdown ends this wait early. For example,
			// a setting of 3 sleeps three times for about three seconds.
			var i = CysaVik.Options.Instance.Processing.PauseUntilProcessingNextMessage;
			while (!IsShuttingDown && i-- > 0) { Thread.Sleep(1000); }
		}

		public System.Collections.Generic.List<CysaVik.ProcessedItem> GetCurrentProcessedItemsAsList()
		{
			// Only items stamped with this run's ProcessedDate count. All the queries below build
			// on this filter.
			return EmailInfo.ProcessedItems.Where(p => p.ProcessedDate == ProcessedDate).ToList();
		}

		public System.Boolean GetEmailProcessingHasErrors()
		{
			return GetCurrentProcessedItemsAsList().Any(p => p.GetTaskDataListJoined().Any(t => t.ProcessStatus == CysaVik.TaskData.TaskProcessStatus.Error));
		}

		public System.Boolean GetEmailHasBeenProcessedByAnyProfile()
		{
			// Items that hold no task data, such as those created only for the attachment-count
			// check, do not count here.
			return GetCurrentProcessedItemsAsList().Any(p => p.GetTaskDataListJoined().Any());
		}

		public System.Boolean GetEmailHasBeenProcessedByProfile(int profileId)
		{
			// Any item of the profile counts here, even one without task data.
			return GetCurrentProcessedItemsAsList().Any(p => p.ProfileId == profileId);
		}

		/// <summary>
		/// Counts successful entries in the save-attachments, save-emails, print and
		/// pseudo-processing lists only. For example, two saved attachments plus one failed print
		/// gives 2.
		/// </summary>
		public System.Int32 GetSuccessfulProcessingsCount()
		{
			var taskDataList = new List<CysaVik.TaskData>();

			GetCurrentProcessedItemsAsList().ForEach(p => {
				taskDataList.AddRange(p.DataListSaveAttachments);
				taskDataList.AddRange(p.DataListSaveEmails);
				taskDataList.AddRange(p.DataListPrint);
				taskDataList.AddRange(p.DataListPseudoProcessing);
			});

			return taskDataList.Count(t => t.ProcessStatus == CysaVik.TaskData.TaskProcessStatus.Success);
		}

		/// <summary>
		/// Only the two save lists are checked, since those are where NotOverwritten is counted.
		/// </summary>
		public System.Int32 GetNotOverwrittenCount()
		{
			var taskDataList = new System.Collections.Generic.List<CysaVik.TaskData>();

			GetCurrentProcessedItemsAsList().ForEach(p => {
				taskDataList.AddRange(p.DataListSaveAttachments);
				taskDataList.AddRange(p.DataListSaveEmails);
			});

			return taskDataList.Count(t => t.ProcessStatus == CysaVik.TaskData.TaskProcessStatus.NotOverwritten);
		}
	}
}
