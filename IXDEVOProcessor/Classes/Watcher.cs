/*
 * Polls Outlook mail folders for messages that are not yet recorded and returns them as
 * ReceivedItem objects sorted by received date. CheckForNewEmails loads the active profiles,
 * resolves their folder paths and reads each folder in one of two ways: through the Outlook table
 * API, or through a Redemption MAPI table when UseRedemption is on and a session is attached. Each
 * table row passes through a row reader that picks an entry id, a message id and a plausible date.
 * Folders seen for the first time are recorded as legacy entries instead of being returned. Their
 * paths are then saved, so later calls return only unseen mail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using Exception = System.Exception;
using CysaVik;
using CysaVik.Classes;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Folder = Microsoft.Office.Interop.Outlook.Folder;
using MAPIFolder = Microsoft.Office.Interop.Outlook.MAPIFolder;
using NameSpace = Microsoft.Office.Interop.Outlook.NameSpace;
using Row = Microsoft.Office.Interop.Outlook.Row;
using Table = Microsoft.Office.Interop.Outlook.Table;

namespace IXDEVOProcessor.Classes {
	public class Watcher {

		/// <summary>
		/// Reloaded at each CheckForNewEmails call and holds the folder paths already read in full.
		/// GetDateForQuickCheck reads it, so that method needs a completed load first.
		/// </summary>
		private FullyReadFolders _fullyReadFolders;
		/// <summary>
		/// Set by the shutdown event handler. It is checked between folders and between table rows,
		/// so a scan stops at the next step.
		/// </summary>
		private bool _terminate;
		private bool _debugMode;
		private IPCData _ipcData;
		private RDOSession _session;

		private const int cQuickCheckPeriod = 30;
		/// <summary>
		/// Fixed at construction. It is the quick-check cutoff only while no folder has been fully
		/// read yet.
		/// </summary>
		private DateTime _dateForQuickCheck = DateTime.Now.AddDays(-1 * cQuickCheckPeriod);
		/// <summary>
		/// MinValue lets the first eligible call send and receive at once.
		/// </summary>
		private DateTime _nextSendReceiveTime = DateTime.MinValue;

		public Watcher(RDOSession session, IPCData ipcData, bool debugMode) {
			_debugMode = debugMode;
			_session = session;
			_ipcData = ipcData;
			ShutdownWatcher.Instance.OnShuttingDown += delegate { _terminate = true; };
		}

		/// <summary>
		/// The cutoff is now minus 30 days once any folder is fully read; otherwise it is the
		/// construction-time cutoff. The format follows the reader that builds the query: 9:05
		/// gives "...09:05:00" for Redemption and "... 9:05" for Outlook.
		/// </summary>
		private string GetDateForQuickCheck() {
			return (_fullyReadFolders.Items.Any() ? DateTime.Now.AddDays(-1 * cQuickCheckPeriod) : _dateForQuickCheck).ToString(Options.Instance.Outlook.UseRedemption ? "yyyy-MM-dd HH:mm:00" : "yyyy-MM-dd H:mm");
		}

		public enum InspectionScopes {
			Quick,
			Full
		}

		/// <summary>
		/// Returns an empty list when the MAPI namespace can't be obtained, when no profile is
		/// active or when loading the profiles fails.
		/// </summary>
		public List<ReceivedItem> CheckForNewEmails(Application outlookApplication, InspectionScopes inspectionScope, bool outlookWasOpen) {

			var foundItems = new List<ReceivedItem>();

			NameSpace nameSpace = null;
			try {
				nameSpace = outlookApplication.GetNamespace("MAPI");
			} catch {
				nameSpace = null;
			}

			if (nameSpace == null) {
				return foundItems; // empty
			}

			try {

				// Attaches Outlook's MAPI session to the Redemption session so both read the same
				// store. A failure is only logged, and the path choice below then checks
				// MAPIOBJECT again.
				if (Options.Instance.Outlook.UseRedemption && _session != null) {
					try {
						_session.MAPIOBJECT = outlookApplication.Session.MAPIOBJECT;
					} catch (Exception ex) {
						ErrorLog.Instance.Add(new ErrorLogItem(ex));
					}
				}

				try {
					// Runs only in auto mode and only when Outlook wasn't already open. The next
					// time is now plus the interval minus 5 seconds: an interval of 10 at 12:00:00
					// gives 12:09:55, so a poll landing a few seconds early still sends.
					if (Options.Instance.Outlook.UseAutoModus && DateTime.Now >= _nextSendReceiveTime && !outlookWasOpen) {
						nameSpace.SendAndReceive(false);
						_nextSendReceiveTime = DateTime.Now.AddMinutes(Options.Instance.Outlook.AutoModusSendReceiveInterval).AddSeconds(-5);
					}
				} catch (Exception ex) {
					ErrorLog.Instance.Add(new ErrorLogItem(ex));
				}

				// Always get profiles
				List<Profile> profiles = null;
				try {
					profiles = Profiles.Load().List.Where(p => p.Active).ToList();
					if (!profiles.Any()) {
						return foundItems;
					}
				} catch (Exception ex) {
					ErrorLog.Instance.Add(new ErrorLogItem(ex));
					return foundItems; // empty
				}

				try {
					foreach (Profile profile in profiles) {
						// Each "<placeholder>" in a profile's path list is replaced in place
						// before the paths are resolved. An exception is logged and the scan goes
						// on with whatever was replaced.
						for (var i = 0; i < profile.FolderManager.CheckedFoldersList.Count; i++) {
							profile.FolderManager.CheckedFoldersList[i] =
								profile.FolderManager.CheckedFoldersList[i]
								.Replace(string.Format("<{0}>", UserInfo.Placeholders.DefaultEmailAddress), UserInfo.Instance.DefaultEmailAddress)
								.Replace(string.Format("<{0}>", UserInfo.Placeholders.UserName), UserInfo.Instance.UserName)
								.Replace(string.Format("<{0}>", UserInfo.Placeholders.CurrentName), UserInfo.Instance.CurrentName)
								.Replace(string.Format("<{0}>", UserInfo.Placeholders.CurrentEmailAddress), UserInfo.Instance.CurrentEmailAddress);
						}
					}
				} catch (Exception ex) {
					ErrorLog.Instance.Add(new ErrorLogItem(ex));
				}

				_fullyReadFolders = FullyReadFolders.Load();

				List<string> folderPaths = Options.Instance.Outlook.UseRedemption && _session?.MAPIOBJECT != null ? SubFolderHelper.GetFolderPathsRDO(_session, profiles) : SubFolderHelper.GetFolderPathsO(nameSpace, profiles);
				// One path that isn't fully read yet switches the whole call to a full scan of
				// every folder, not only of the new one.
				if (folderPaths.Any(p => !_fullyReadFolders.Items.Contains(p))) {
					inspectionScope = InspectionScopes.Full;
				}
				for (var folderNo = 0; folderNo < folderPaths.Count; folderNo++) {
					try {
						// Stopping here skips the remaining folders, but the items found so far
						// are still sorted and returned.
						if (_terminate || ErrorLog.GetHasRecentRPCErrors()) {
							break;
						}
						string folderPath = folderPaths[folderNo];

						var folderFoundItems = Options.Instance.Outlook.UseRedemption && _session?.MAPIOBJECT != null
							? GetReceivedItemsRDO(folderPath, inspectionScope)
							: GetReceivedItemsO(nameSpace, folderPath, inspectionScope);

						// For a first-seen folder, messages are stored as legacy entries and none
						// are returned. The entries are written, then the folder is saved as fully
						// read right away, so a later failure does not repeat this step. A scan cut
						// short by shutdown or RPC errors leaves the folder to be read in full again.
						if (!_fullyReadFolders.Items.Contains(folderPath)) {
							foreach (ReceivedItem item in folderFoundItems) {
								if (!ContainsMail(item)) {
									var emailInfo = new EmailInfo {
										Id = EmailInfos.Instance.GetNewId(),
										EmailId = item.EntryId,
										OriginalEmailFolderPath = folderPath,
										CurrentEmailFolderPath = folderPath,
										IsLegacyMessage = true
									};
									EmailInfos.Instance.AddOrUpdate(emailInfo);
								}
							}
							EmailInfos.Instance.ExportChangedOrNewItems();
							if (_terminate || ErrorLog.GetHasRecentRPCErrors()) {
								break;
							}
							_fullyReadFolders.Items.Add(folderPath);
							_fullyReadFolders.Save();
						} else {
							// For a known folder, only items ContainsMail doesn't recognise are
							// returned. They are not added to EmailInfos here.
							var newItems = folderFoundItems.Where(r => !ContainsMail(r)).ToList();
							foundItems.AddRange(newItems);
						}

						// The argument is true on folders 0, 20, 40 and so on.
						OutlookHelper.Collect(folderNo % 20 == 0);
					} catch (Exception ex) {
						ErrorLog.Instance.Add(new ErrorLogItem(ex));
						// An error in one folder returns the items gathered so far, without
						// sorting them and without updating LastReceived.
						return foundItems;
					}
				}
				// Ascending order, so the oldest message comes first.
				foundItems = foundItems.OrderBy(r => r.ReceivedDate).ToList();
				if (foundItems.Any() && !_debugMode && _ipcData != null) {
					// Updated only when something was found and not in debug mode.
					_ipcData.LastReceived = DateTime.Now.Ticks;
				}
			} catch (Exception ex) {
				ErrorLog.Instance.Add(new ErrorLogItem(ex));
			}
			// Detaches the borrowed MAPI session after the scan.
			if (_session != null) {
				_session.MAPIOBJECT = null;
			}
			nameSpace = null;
			return foundItems;
		}

		private List<ReceivedItem> GetReceivedItemsO(Microsoft.Office.Interop.Outlook.NameSpace nameSpace, string folderPath, InspectionScopes inspectionScope) {
			var items = new List<ReceivedItem>();
			try {
				var counter = 0;

				Folder folder = OutlookHelper.GetFolderFromPath(nameSpace, folderPath, false);
				if (folder != null) {
					// The DASL filter keeps items whose value for that property equals 'IPM' or
					// starts with 'IPM.Note' or 'IPM.Mail'.
					var filter = @"@SQL=""http://schemas.microsoft.com/mapi/proptag/0x001a001e"" = 'IPM' or ""http://schemas.microsoft.com/mapi/proptag/0x001a001e"" Like 'IPM.Note%' or ""http://schemas.microsoft.com/mapi/proptag/0x001a001e"" Like 'IPM.Mail%'";

					Table table;
					// Quick applies the time restriction first and then the message-class filter;
					// Full applies only the class filter.
					if (inspectionScope == InspectionScopes.Quick) {
						table = ((MAPIFolder)folder).GetTable(string.Format(" [ReceivedTime] >= '{0}' ",
							GetDateForQuickCheck()), Type.Missing);
						table = table?.Restrict(filter);
					} else {
						table = ((MAPIFolder)folder).GetTable(filter, Type.Missing);
					}

					if (table != null) {
						var storeId = folder.StoreID;
						var cols = table.Columns;
						// The columns are replaced so each row carries exactly these five. The row
						// reader reads them by name and also by position, so their order matters.
						cols.RemoveAll();
						cols.Add("http://schemas.microsoft.com/mapi/proptag/0x66700102");
						cols.Add("EntryID");
						cols.Add("http://schemas.microsoft.com/mapi/proptag/0x1035001F");
						cols.Add("ReceivedTime");
						cols.Add("SentOn");
						// Each iteration consumes one row through GetNextRow inside the row
						// reader. The count increments even when a row is rejected.
						while (!table.EndOfTable && !_terminate && !ErrorLog.GetHasRecentRPCErrors()) {
							var foundItem = GetReceivedItemFromRowO(table, folderPath, storeId);
							if (foundItem != null) {
								items.Add(foundItem);
							}
							if (_ipcData != null) {
								_ipcData.WatcherCurrentCount++;
							}

							// True at rows 0, 50, 100 and so on, since counter is incremented
							// after the test.
							OutlookHelper.CollectWhen(counter++ % 50 == 0);
						}
					}
				}
			} catch (Exception ex) {
				ErrorLog.Instance.Add(new ErrorLogItem(ex));
			}
			return items;
		}

		private ReceivedItem GetReceivedItemFromRowO(Table tbl, string folderPath, string storeId) {
			ReceivedItem receivedItem = null;
			try {
				// Advances the table. It must stay the first call so that each call consumes
				// exactly one row, even when a later check throws.
				Row row = tbl.GetNextRow();
				string entryId = null;
				try {
					// The preferred id is the first column converted to a string. A throw here is
					// swallowed and the EntryID column is used instead.
					entryId = row.BinaryToString("http://schemas.microsoft.com/mapi/proptag/0x66700102");
				} catch {
				}
				if (string.IsNullOrEmpty(entryId)) {
					var s = row["EntryID"] as string;
					if (s != null) {
						entryId = s;
					}
				}
				// Always the plain EntryID text, kept beside the chosen id so ContainsMail can
				// match either form.
				var faultyEntryId = row["EntryID"] as string;
				if (faultyEntryId == null) faultyEntryId = "";

				var receivedDate = DateTime.MinValue;
				{
					var dateFound = false;
					object rt = row["ReceivedTime"];
					if (rt is DateTime) {
						var dt = (DateTime)rt;
						// Accepts years from 1981 up to this year plus 19; anything else falls
						// back to SentOn. If that also fails, the date stays DateTime.MinValue.
						if (dt.Year > 1980 && dt.Year < (DateTime.Today.AddYears(20).Year)) {
							receivedDate = dt;
							dateFound = true;
						}
					}

					if (!dateFound) {
						rt = row["SentOn"];
						if (rt is DateTime) {
							var dt = (DateTime)rt;
							if (dt.Year > 1980 && dt.Year < (DateTime.Today.AddYears(20).Year)) {
								receivedDate = dt;
							}
						}
					}
				}

				// Outlook row indexes start at 1, so this reads the third column added above.
				var messageId = row[3] as string;
				if (messageId == null) {
					messageId = "";
				}
				// A row with neither id, or with no entry id while message-id checks are off,
				// throws. It is logged and returns null, so the caller skips it.
				if (string.IsNullOrWhiteSpace(entryId) && string.IsNullOrWhiteSpace(messageId)) {
					throw new Exception("Item has neither EntryID nor MessageID");
				}
				if (!Options.Instance.Processing.CheckMessageID && string.IsNullOrWhiteSpace(entryId)) {
					throw new Exception("Item has no EntryID");
				}
				receivedItem = new ReceivedItem {
					FolderPath = folderPath,
					EntryId = entryId,
					FaultyEntryId = faultyEntryId,
					StoreId = storeId,
					MessageId = messageId,
					ReceivedDate = receivedDate,
					DetectedDate = DateTime.Now
				};
			} catch (Exception ex) {
				ErrorLog.Instance.Add(new ErrorLogItem(ex));
			}
			return receivedItem;
		}


		private List<ReceivedItem> GetReceivedItemsRDO(string folderPath, InspectionScopes inspectionScope) {
			var items = new List<ReceivedItem>();
			try {
				var counter = 0;

				// An unresolved folder or one without Items yields an empty list.
				RDOFolder folder = _session.GetFolderFromPath(folderPath);


				if (folder?.Items != null) {
					var storeId = folder.StoreID;
					// Quick adds a WHERE on ReceivedTime. Full reads every item in the folder with
					// no message-class restriction, unlike the Outlook path.
					string filter = inspectionScope == InspectionScopes.Quick ? string.Format("where ReceivedTime >= '{0}' ", GetDateForQuickCheck()) : "";

					const string entryIdField = "http://schemas.microsoft.com/mapi/proptag/0x66700102";
					const string messageIdField = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";

					var tbl = RedemptionLoader.new_MAPITable();
					tbl.Item = folder.Items;
					// The aliases MessageID and LTEntryID are the field names the record reader
					// looks up.
					dynamic recordSet = tbl.ExecSQL("SELECT ReceivedTime, SentOn, EntryID, \"" + messageIdField + "\" as MessageID, \"" + entryIdField + "\" as LTEntryID from Folder " + filter);

					while (!recordSet.EOF && !_terminate && !ErrorLog.GetHasRecentRPCErrors()) {
						ReceivedItem foundItem = GetReceivedItemFromRecordSetRDO(recordSet, folderPath, storeId);
						if (foundItem != null) {
							items.Add(foundItem);
						}
						if (_ipcData != null) {
							_ipcData.WatcherCurrentCount++;
						}

						// The record set must be advanced after each record, or the loop would not
						// progress.
						recordSet.MoveNext();

						OutlookHelper.CollectWhen(counter++ % 50 == 0);
					}

				}



			} catch (Exception ex) {
				ErrorLog.Instance.Add(new ErrorLogItem(ex));
			}
			return items;
		}

		private ReceivedItem GetReceivedItemFromRecordSetRDO(dynamic recordSet, string folderPath, string storeId) {
			ReceivedItem receivedItem = null;
			try {

				var receivedDate = DateTime.MinValue;
				{
					var dateFound = false;
					object rt = recordSet.Fields["ReceivedTime"].Value;
					if (rt is DateTime) {
						var dt = (DateTime)rt;
						if (dt.Year > 1980 && dt.Year < (DateTime.Today.AddYears(20).Year)) {
							receivedDate = dt;
							dateFound = true;
						}
					}

					if (!dateFound) {
						rt = recordSet.Fields["SentOn"].Value;
						if (rt is DateTime) {
							var dt = (DateTime)rt;
							if (dt.Year > 1980 && dt.Year < (DateTime.Today.AddYears(20).Year)) {
								receivedDate = dt;
							}
						}
					}
				}

				string messageId = recordSet.Fields["MessageID"].Value as string;
				if (messageId == null)
					messageId = "";

				string ltEntryId = recordSet.Fields["LTEntryID"].Value as string;
				if (ltEntryId == null)
					ltEntryId = "";

				string entryId = recordSet.Fields["EntryID"].Value as string;
				if (entryId == null) entryId = "";
				string faultyEntryId = entryId;
				// LTEntryID wins when non-empty, and EntryID is kept as FaultyEntryId either way.
				// For example, an empty LTEntryID with EntryID "AB" sets both to "AB".
				entryId = !String.IsNullOrEmpty(ltEntryId) ? ltEntryId : entryId;
				if (string.IsNullOrWhiteSpace(entryId) && string.IsNullOrWhiteSpace(messageId)) {
					throw new Exception("Item has neither EntryID nor MessageID");
				}
				if (!Options.Instance.Processing.CheckMessageID && string.IsNullOrWhiteSpace(entryId)) {
					throw new Exception("Item has no EntryID");
				}
				receivedItem = new ReceivedItem {
					FolderPath = folderPath,
					EntryId = entryId,
					FaultyEntryId = faultyEntryId,
					StoreId = storeId,
					MessageId = messageId,
					ReceivedDate = receivedDate,
					DetectedDate = DateTime.Now
				};

			} catch (Exception ex) {
				ErrorLog.Instance.Add(new ErrorLogItem(ex));
			}
			return receivedItem;
		}

		/// <summary>
		/// An item counts as known if its message id matches anywhere (only when that option is
		/// on), or if either entry-id form matches under the same folder path.
		/// </summary>
		internal static bool ContainsMail(ReceivedItem receivedItem) {
			if (Options.Instance.Processing.CheckMessageID) {
				return EmailInfos.Instance.GetContainsMessageId(receivedItem.MessageId) || EmailInfos.Instance.GetContainsEntryId(receivedItem.FolderPath, receivedItem.EntryId) || EmailInfos.Instance.GetContainsEntryId(receivedItem.FolderPath, receivedItem.FaultyEntryId);
			} else {
				return EmailInfos.Instance.GetContainsEntryId(receivedItem.FolderPath, receivedItem.EntryId) || EmailInfos.Instance.GetContainsEntryId(receivedItem.FolderPath, receivedItem.FaultyEntryId);
			}
		}
	}


}
