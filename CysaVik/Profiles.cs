/*
 * Profiles owns the list of Profile objects and hands out ids from an ever-rising MaxId. It sorts
 * the list by a chosen criterion and loads and saves it as JSON in the app data folder. When a
 * centrally managed profile file is configured, Load reads it either directly or through a local
 * copy that only a successful, non-empty read may overwrite. Save always writes the local file and
 * writes the central file only when editing it is allowed. Both Load and Save trim the list to the
 * limit of the detected edition. Load also migrates auto-reply settings from version 1 and
 * resolves UseDefault print rotation.
 */
using CysaVik.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Decryption;
using Version3 = Decryption.Version3;


namespace CysaVik
{
  /// <summary>
  /// Holds all profiles
  /// </summary>
  public class Profiles
  {
    /// <summary>
    /// Local profile file name inside the app data folder.
    /// </summary>
    public const string cFileName = "Profiles.json";
    /// <summary>
    /// Name of the local copy of the central file; Load reads this copy when the central file is
    /// missing or after refreshing it.
    /// </summary>
    public const string cFallbackFileName = "LocalCopyOfCentrallyManagedProfiles.json";

    public List<Profile> List { get; set; }
    public SortingCriteria SortingCriterion { get; set; } = SortingCriteria.Name;
    public SortingDirections SortingDirection { get; set; }
    /// <summary>
    /// Only ever rises; Delete does not lower it, so within this instance a deleted profile's id is
    /// not handed out again.
    /// </summary>
    public int MaxId { get; private set; }
    public int AutoReplyVersion { get; set; } = 1;

    /// <summary>
    /// Guards only the replacement of List in UpdateSorting.
    /// </summary>
    private readonly object _thisLock = new object();

    public enum SortingCriteria { Status = 0, Name = 1, TaskTypes = 2, CreationTime = 3, LastRegularUse = 4, LastSubsequentUse = 5, MonitoredFolders = 6, Comment = 7 }
    public enum SortingDirections { Ascending = 0, Descending = 1 }

    /// <summary>
    /// Constructor
    /// </summary>
    public Profiles()
    {
      List = new List<Profile>();
    }

    #region Methods for ID Management    

    /// <summary>
    /// Method to validate and ensure that the MaxID is correctly set
    /// </summary>
    private void ValidateAndEnsureMaxId()
    {
      // On an empty list MaxId keeps its current value.
      if (List.Any())
      {
        int maxId = List.Max(p => p.Id);

        if (MaxId < maxId)
        {
          MaxId = maxId;
        }
      }
    }

    /// <summary>
    /// Returns unused ID for a profile
    /// </summary>
    /// <returns></returns>
    public int GetNewId()
    {
      // Example: ids 3 and 7 with MaxId 5 raise MaxId to 7, so the new id is 8; a lower stored
      // MaxId therefore cannot produce a duplicate.
      ValidateAndEnsureMaxId();

      int newId = MaxId + 1;
      MaxId = newId;
      return newId;
    }

    /// <summary>
    /// Added specified profile
    /// </summary>
    /// <param name="profile"></param>
    public void Add(Profile profile)
    {
      Add(profile, DateTime.Now);
    }

    public void Add(Profile profile, DateTime creationTime)
    {
      // Any existing Id is overwritten, which is how AddCopy gives a duplicated profile its own
      // id.
      profile.Id = GetNewId();
      profile.CreationTime = creationTime;
      List.Add(profile);
    }

    public void Delete(Profile profile)
    {
      // Profile does not override Equals, so this removes the first entry that is the same
      // instance; a profile that isn't in the list is ignored.
      List.Remove(profile);
    }

    /// <summary>
    /// Sorts all profiles according to the criterion defined
    /// </summary>
    public void UpdateSorting(bool save)
    {
      // A new sorted list is built, then swapped in. Except for the Status criterion, active
      // profiles always come first whatever the direction.
      List<Profile> tempList;

      switch (SortingCriterion)
      {
        case SortingCriteria.Status:
          // Status criterion: Ascending puts active profiles first and Descending puts inactive
          // first; names stay ascending in both.
          tempList = SortingDirection == SortingDirections.Ascending
            ? List.OrderByDescending(i => i.Active).ThenBy(i => i.Name).ToList()
            : List.OrderBy(i => i.Active).ThenBy(i => i.Name).ToList();

          break;

        case SortingCriteria.Name:
          // Only the name order flips with the direction; the active-first grouping stays.
          tempList = SortingDirection == SortingDirections.Ascending
            ? List.OrderByDescending(i => i.Active).ThenBy(i => i.Name).ToList()
            : List.OrderByDescending(i => i.Active).ThenByDescending(i => i.Name).ToList();
          break;

        case SortingCriteria.TaskTypes:
          // Sorts by the text GetTaskTypeAsString builds, so the order follows ordinary string
          // comparison of those labels; ties fall back to the name, ascending.
          tempList = SortingDirection == SortingDirections.Ascending
            ? List.OrderByDescending(i => i.Active).ThenBy(i => i.GetTaskTypeAsString()).ThenBy(i => i.Name).ToList()
            : List.OrderByDescending(i => i.Active).ThenByDescending(i => i.GetTaskTypeAsString()).ThenBy(i => i.Name).ToList();
          break;

        case SortingCriteria.CreationTime:
          tempList = SortingDirection == SortingDirections.Ascending
            ? List.OrderByDescending(i => i.Active).ThenBy(i => i.CreationTime).ThenBy(i => i.Name).ToList()
            : List.OrderByDescending(i => i.Active).ThenByDescending(i => i.CreationTime).ThenBy(i => i.Name).ToList();
          break;

        case SortingCriteria.LastRegularUse:
          tempList = SortingDirection == SortingDirections.Ascending
            ? List.OrderByDescending(i => i.Active).ThenBy(i => i.Status.LastApplicationTime).ThenBy(i => i.Name).ToList()
            : List.OrderByDescending(i => i.Active).ThenByDescending(i => i.Status.LastApplicationTime).ThenBy(i => i.Name).ToList();
          break;

        case SortingCriteria.LastSubsequentUse:
          tempList = SortingDirection == SortingDirections.Ascending
            ? List.OrderByDescending(i => i.Active).ThenBy(i => i.Status.LastCaughtUpTime).ThenBy(i => i.Name).ToList()
            : List.OrderByDescending(i => i.Active).ThenByDescending(i => i.Status.LastCaughtUpTime).ThenBy(i => i.Name).ToList();
          break;

        case SortingCriteria.MonitoredFolders:
          // Compares the folder text each FolderManager produces, not the folder objects.
          tempList = SortingDirection == SortingDirections.Ascending
            ? List.OrderByDescending(i => i.Active).ThenBy(i => i.FolderManager.GetEmailFoldersAsString()).ThenBy(i => i.Name).ToList()
            : List.OrderByDescending(i => i.Active).ThenByDescending(i => i.FolderManager.GetEmailFoldersAsString()).ThenBy(i => i.Name).ToList();
          break;

        case SortingCriteria.Comment:
          tempList = SortingDirection == SortingDirections.Ascending
            ? List.OrderByDescending(i => i.Active).ThenBy(i => i.Comment).ThenBy(i => i.Name).ToList()
            : List.OrderByDescending(i => i.Active).ThenByDescending(i => i.Comment).ThenBy(i => i.Name).ToList();
          break;

        default:
          // Reached only for numeric values outside the enum; it behaves like Name ascending.
          tempList = List.OrderByDescending(i => i.Active).ThenBy(i => i.Name).ToList();
          break;
      }

      // The list reference is swapped under the lock in one step; readers see either the old or
      // the new list, never a half-sorted one.
      lock (_thisLock)
      {
        List = tempList;
      }

      // Callers pass false when they only want the display order changed without writing files.
      if (save) { Save(); }
    }
    #endregion

    #region Load/Save
    /// <summary>
    /// Loads and initializes profiles from file
    /// </summary>
    public static Profiles Load()
    {
      // A blank central path means the local Profiles.json is used and the whole block below is
      // skipped.
      string path = GetUsesCentrallyManagedProfileFile() ? Options.Instance.General.CentrallyManagedProfileFile : AppData.GetAppDataPath(cFileName);

      if (GetUsesCentrallyManagedProfileFile())
      {
        // With editing allowed the central file is read directly; if it is missing, the problem is
        // only logged and loading goes ahead from that path.
        if (Options.Instance.General.AllowEditingOfCentrallyManagedProfileFile)
        {
          // ProfileFile always exists - since it was selected/created by admin
          if (!File.Exists(Options.Instance.General.CentrallyManagedProfileFile))
          {
            // Thrown and caught at once so that ErrorLogItem gets a real exception with a stack
            // trace.
            try { throw new Exception("Admin's centrally managed profile file does not exist."); }
            catch (Exception ex) { ErrorLog.Instance.Add(new ErrorLogItem(ex)); }
          }
        }
        else
        {
          // ProfileFile may not exist (temporarily); in that case the local copy of it (fallback) is used if available
          if (!File.Exists(Options.Instance.General.CentrallyManagedProfileFile))
          {
            string message = "Centrally managed profile file does not exist.";

            // Falls back to the local copy only if one exists; otherwise path still points at the
            // missing central file.
            if (File.Exists(AppData.GetAppDataPath(cFallbackFileName)))
            {
              path = AppData.GetAppDataPath(cFallbackFileName);
              message = "Centrally managed profile file does not exist. Using local copy.";
            }

            try { throw new Exception(message); }
            catch (Exception ex) { ErrorLog.Instance.Add(new ErrorLogItem(ex)); }
          }
          else
          {
            try
            {
              // local copy is used as an intermediary because it may happen that the ProfileFile is open / not readable (for whatever reason) and can not be deserialized
              string workingCopy = AppData.GetAppDataPath("_LocalCopyOfCentrallyManagedProfiles.json");
              File.Copy(Options.Instance.General.CentrallyManagedProfileFile, workingCopy, true);

              // In order to prevent an empty profile file from overwriting a valid local copy, it is checked whether the profile file contains profiles
              Profiles testForDeserializingWorkingCopy;
              Serializer serializerCustom = new Serializer(workingCopy);
              // The local copy is replaced and read only if the snapshot deserializes and contains
              // at least one profile; otherwise path stays on the central file.
              if (serializerCustom.Load(out testForDeserializingWorkingCopy) && testForDeserializingWorkingCopy.List.Any())
              {
                File.Copy(workingCopy, AppData.GetAppDataPath(cFallbackFileName), true);  // Overwriting local copy
                path = AppData.GetAppDataPath(cFallbackFileName);                // Reading local copy
              }
            }
            catch (Exception ex) { ErrorLog.Instance.Add(new ErrorLogItem(ex)); }
          }
        }
      }

      // Every branch above ends here with one chosen path; if profiles stays null, the last line
      // returns an empty collection.
      Serializer serializer = new Serializer(path);

      // Loading profiles from file
      if (serializer.Load<Profiles>(out Profiles profiles))
      {
        // Sorting list according to ascending name
        profiles.List = profiles.List.OrderByDescending(i => i.Active).ThenBy(i => i.Name).ToList();

        // Delete profiles depending on edition limitations
        AEPLManager aeplManager = new AEPLManager();
        // The edition is read from the app data directory; editions other than the two checked
        // below leave the list untrimmed.
        aeplManager.ParseFileContent(AppData.GetAppDataDirectory());

        if (aeplManager.Edition == Version3.Editions.Edition50Profiles)
        {
          void RemoveProfiles(int keepMax)
          {
            // Example: 53 loaded profiles under Edition50Profiles lose the last three entries of
            // the active-then-name order.
            while (profiles.List.Count > keepMax)
            {
              profiles.List.RemoveAt(profiles.List.Count - 1);
            }
          }

          RemoveProfiles(50);
        }
        else if (aeplManager.Edition == Version3.Editions.Edition100Profiles)
        {
          void RemoveProfiles(int keepMax)
          {
            while (profiles.List.Count > keepMax)
            {
              profiles.List.RemoveAt(profiles.List.Count - 1);
            }
          }

          RemoveProfiles(100);
        }

        // One-time migration from auto-reply version 1: the settings of ReplyIfAttachmentIsMissing
        // move into ReplyIfAttachmentCountDoesNotMatch, and the old item is turned off.
        if (profiles.AutoReplyVersion == 1)
        {
          foreach (Profile profile in profiles.List)
          {
            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Active = profile.AutoReplyManager.ReplyIfAttachmentIsMissing.Active;
            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.SendUnsigned = profile.AutoReplyManager.ReplyIfAttachmentIsMissing.SendUnsigned;
            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.SendUsingRecipientsAccount = profile.AutoReplyManager.ReplyIfAttachmentIsMissing.SendUsingRecipientsAccount;
            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Text = profile.AutoReplyManager.ReplyIfAttachmentIsMissing.Text;
            // The migrated rule uses LowerThan with value 1, so it applies when the attachment
            // count is below one.
            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Filter.Operator = AttachmentCountAutoReplyItem.AttachmentCountFilter.ComparisonOperators.LowerThan;
            profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Filter.Value = 1;
            profile.AutoReplyManager.ReplyIfAttachmentIsMissing.Active = false;

            // The old boolean is translated into the Account enum for both reply items: true gives
            // RecipientsAccount, false gives OutlookDefaultAccount.
            if (profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.SendUsingRecipientsAccount)
            {
              profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Account = AutoReplyItem.Accounts.RecipientsAccount;
            }
            else
            {
              profile.AutoReplyManager.ReplyIfAttachmentCountDoesNotMatch.Account = AutoReplyItem.Accounts.OutlookDefaultAccount;
            }

            if (profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.SendUsingRecipientsAccount == true)
            {
              profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.Account = AutoReplyItem.Accounts.RecipientsAccount;
            }
            else
            {
              profile.AutoReplyManager.ReplyIfProcessingWasSuccessful.Account = AutoReplyItem.Accounts.OutlookDefaultAccount;
            }
          }

          // Only the in-memory object is marked as version 2; the file holds the change once Save
          // writes it.
          profiles.AutoReplyVersion = 2;
        }

        foreach (Profile profile in profiles.List)
        {
          // UseDefault is replaced by a concrete rotation from the current presets, so later code
          // only sees DoAutoRotate or DoNotRotate.
          if (profile.TaskPrint.MessagePrintSettings.AutoRotateOption == PagePrintSettings.AutoRotateOptions.UseDefault)
          {
            profile.TaskPrint.MessagePrintSettings.AutoRotateOption = Options.Instance.Presets.AutoRotatePagesMessage ? PagePrintSettings.AutoRotateOptions.DoAutoRotate : PagePrintSettings.AutoRotateOptions.DoNotRotate;
          }

          if (profile.TaskPrint.AttachmentPrintSettings.AutoRotateOption == PagePrintSettings.AutoRotateOptions.UseDefault)
          {
            profile.TaskPrint.AttachmentPrintSettings.AutoRotateOption = Options.Instance.Presets.AutoRotatePagesAttachments ? PagePrintSettings.AutoRotateOptions.DoAutoRotate : PagePrintSettings.AutoRotateOptions.DoNotRotate;
          }

        }
      }

      return (profiles == null) ? new Profiles() : profiles;
    }

    /// <summary>
    /// Saves profiles to file
    /// </summary>
    public void Save()
    {
      // Removes from the end of List in its current order, which depends on the last sort.
      void RemoveProfiles(int keepMax)
      {
        while (List.Count > keepMax)
        {
          List.RemoveAt(List.Count - 1);
        }
      }

      // Saved data always carries version 2, since Load migrates any version 1 data before it can
      // be saved.
      AutoReplyVersion = 2;

      // The same edition limits as in Load are applied before writing, so the written file never
      // holds more profiles than the edition allows.
      AEPLManager aeplManager = new AEPLManager();
      aeplManager.ParseFileContent(AppData.GetAppDataDirectory());

      if (aeplManager.Edition == Version3.Editions.Edition50Profiles)
      {
        RemoveProfiles(50);
      }
      else if (aeplManager.Edition == Version3.Editions.Edition100Profiles)
      {
        RemoveProfiles(100);
      }

      // Saving file
      new Serializer(AppData.GetAppDataPath(cFileName)).Save(this);

      // The central file is written only when editing it is allowed; the local file has already
      // been written either way.
      if (GetUsesCentrallyManagedProfileFile() && Options.Instance.General.AllowEditingOfCentrallyManagedProfileFile)
      {
        bool allow = true;

        // An empty list needs an explicit Yes before it replaces the shared file; No skips only
        // the central write.
        if (!List.Any()) // If no Profiles exist, the file can be easily overwritten wrongly
        {
          allow = MessageBox.Show(SharedGlobalStrings.GeteilteProfildateiEnthältKeineProfileWirklichSpeichern,
                                  SharedGlobalStrings.Bestätigen,
                                  MessageBoxButtons.YesNo) == DialogResult.Yes;
        }

        if (allow)
        {
          new Serializer(Options.Instance.General.CentrallyManagedProfileFile).Save(this);
        }
      }
    }
    #endregion;

    #region Import and Export

    /// <summary>
    /// Duplicates/copies profiles and calculates new name that ends with suffix " - Kopie (#)"
    /// </summary>
    /// <param name="profileToCopy"></param>
    public Profile AddCopy(Profile profileToCopy)
    {
      // Stays null if any step fails, so callers get null after an error.
      Profile copy = null;

      try
      {
        // A JSON round trip gives a deep copy that shares no sub-objects with the original.
        copy = JsonConvert.DeserializeObject<Profile>(JsonConvert.SerializeObject(profileToCopy, Formatting.Indented));

        // Generate new name
        Regex regEx = new Regex(" - " + SharedGlobalStrings.Kopie + " \\(\\d+\\)");
        // Strips any existing copy suffix, e.g. "X - Kopie (2)" becomes "X", so copying a copy
        // does not stack suffixes.
        copy.Name = regEx.Replace(copy.Name, "");

        // The base name is escaped so characters such as brackets in it match literally.
        regEx = new Regex(Regex.Escape(copy.Name) + " - " + SharedGlobalStrings.Kopie + " \\((\\d+)\\)");
        int number = 0;

        // Finds the highest number already used. Example: "X - Kopie (1)" and "X - Kopie (3)" in
        // the list give 3, so the copy becomes "X - Kopie (4)"; the pattern is not anchored, so a
        // name that only contains this text also counts.
        foreach (Profile p in List)
        {
          Match m = regEx.Match(p.Name);

          if (m.Success)
          {
            // The last group is the captured digits; a number too large for int is skipped.
            if (int.TryParse(m.Groups[m.Groups.Count - 1].Value, out int n))
            {
              number = Math.Max(n, number);
            }
          }
        }

        copy.Name = copy.Name + string.Format(" - {0} ({1})", SharedGlobalStrings.Kopie, number + 1);
        // A fresh status keeps the copy from inheriting the original's usage times.
        copy.Status = new ProfileStatus();

        // Add assigns a new id and the current creation time; the list is saved right away.
        Add(copy);
        Save();
      }
      catch (Exception ex)
      {
        ErrorLog.Instance.Add(new ErrorLogItem(ex));
        MessageBox.Show(SharedGlobalStrings.FehlerBeimDuplizierenDesProfils + ": " + ex.Message);
      }

      return copy;
    }
    #endregion

    #region Auxiliary methods    


    public static bool GetUsesCentrallyManagedProfileFile()
    {
      // A null, empty or whitespace-only setting means no central file is in use.
      return !string.IsNullOrWhiteSpace(Options.Instance.General.CentrallyManagedProfileFile);
    }


    /// <summary>
    /// Returns last write access time of the centrally managed profile file
    /// </summary>
    /// <returns></returns>
    public static DateTime GetLastWriteTimeOfCentrallyManagedProfileFile()
    {
      // Returns MinValue if the file is missing or reading its time fails.
      DateTime writeTime = DateTime.MinValue;

      try
      {
        if (File.Exists(Options.Instance.General.CentrallyManagedProfileFile)) { writeTime = File.GetLastWriteTime(Options.Instance.General.CentrallyManagedProfileFile); }
      }
      catch (Exception ex) { ErrorLog.Instance.Add(new ErrorLogItem(ex)); }

      return writeTime;
    }

    /// <summary>
    /// Import last profile application time from ProfileStatus.json
    /// </summary>
    public void ImportLastApplicationTime()
    {
      try
      {
        ProfileStatusses profileStatusses = ProfileStatusses.Load();
        profileStatusses.RemoveNonExistingProfiles();

        // If two profiles share an id, only the first is kept for matching.
        Dictionary<int, Profile> profiles = new Dictionary<int, Profile>();

        foreach (Profile p in List)
        {
          if (!profiles.ContainsKey(p.Id)) { profiles.Add(p.Id, p); }
        }

        // Transfer last application times to profile object
        foreach (ProfileStatus ps in profileStatusses.Dict.Values)
        {
          if (profiles.ContainsKey(ps.ProfileId))
          {
            // The whole status object is assigned, replacing the profile's existing Status;
            // statuses whose id matches no profile are ignored.
            profiles[ps.ProfileId].Status = ps;
          }
        }
      }
      catch (Exception ex) { ErrorLog.Instance.Add(new ErrorLogItem(ex)); }
    }
    #endregion
  }
}
