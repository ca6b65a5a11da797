/*
 * Each Profile gathers everything needed to run one task: general flags, a colour and sub-objects
 * for folders, filter, notification, email handling, auto-replies and four task kinds. The
 * constructor fills every sub-object, so no member is null on a new profile, and AssignPresets
 * then overwrites the print settings from the global option presets. GetValuesForCSVExport
 * compares the profile with a freshly built default Profile and lets each sub-object add its own
 * columns to one shared dictionary. GetTaskTypeAsString condenses the active tasks into one label,
 * which Profiles.UpdateSorting uses as a sort key.
 */
using CysaVik.Classes;
using CysaVik.Classes.CSV;
using Decryption;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace CysaVik
{
  /// <summary>
  /// Object that holds all information required for executing one specific task - e.g. saving an email
  /// </summary>
  public class Profile
  {
    public int Id { get; set; }
    public bool Active { get; set; }
    public DateTime CreationTime { get; set; }
    public string Name { get; set; }
    public string Comment { get; set; }
    public Color Color { get; set; }
    public bool ShowColor { get; set; }
    public bool StopProcessingAfterApplying { get; set; }
    public bool UseSharedUserInfoFile { get; set; }
    public string PathToUserInfoFile { get; set; }
    /// <summary>
    /// New profiles start with TreatAsMessage; the enum's own zero value is Ignore.
    /// </summary>
    public EmbeddedMessageHandlings EmbeddedMessageHandling { get; set; } = EmbeddedMessageHandlings.TreatAsMessage;
    public ProfileStatus Status { get; set; }

    public FolderManager FolderManager { get; set; }
    public Filter Filter { get; set; }
    public Notification Notification { get; set; }
    public EmailManager EmailManager { get; set; }

    public AutoReplyManager AutoReplyManager { get; set; }

    public TaskSaveAttachments TaskSaveAttachments { get; set; }
    public TaskSaveEmails TaskSaveEmails { get; set; }
    public TaskPrint TaskPrint { get; set; }
    public TaskConfirm TaskConfirm { get; set; }


    public enum EmbeddedMessageHandlings
    {
      Ignore = 0,
      TreatAsAttachment = 1,
      TreatAsMessage = 2,
      TreatAsAttachmentAndMessage = 3
    }

    #region Construction

    /// <summary>
    /// Constructor
    /// </summary>
    public Profile()
    {
      Active = true;
      // MinValue only marks "not yet set": Profiles.Add overwrites it with the actual creation
      // time.
      CreationTime = DateTime.MinValue;
      Name = SharedGlobalStrings.NeuesProfil;
      ShowColor = false;
      Color = Color.LightSkyBlue;
      StopProcessingAfterApplying = false;
      UseSharedUserInfoFile = false;
      PathToUserInfoFile = "";

      // Every sub-object is created here so that export, the task label and sorting can
      // dereference them without null checks.
      Status = new ProfileStatus();

      FolderManager = new FolderManager();
      Filter = new Filter();
      Notification = new Notification();
      EmailManager = new EmailManager();

      AutoReplyManager = new AutoReplyManager();

      TaskSaveAttachments = new TaskSaveAttachments();
      TaskSaveEmails = new TaskSaveEmails();
      TaskPrint = new TaskPrint();
      TaskConfirm = new TaskConfirm();
    }

    #endregion

    /// <summary>
    /// Method to assign default preset values to a new profile. Method is necessary because some classes are not available as default in this project (MessagePrintSettings for instance) to be initialized
    /// </summary>
    public void AssignPresets()
    {
      // Reads the Options singleton, so this must run after construction and after options are
      // loaded; it expects TaskPrint and both of its print-settings objects to exist.
      Classes.Options.OptionsPresets presets = Options.Instance.Presets;

      StopProcessingAfterApplying = presets.StopProcessingAfterApplying;

      // The boolean preset is mapped to one of two concrete options, so UseDefault is never
      // assigned here.
      TaskPrint.MessagePrintSettings.AutoRotateOption = presets.AutoRotatePagesMessage ? PagePrintSettings.AutoRotateOptions.DoAutoRotate : PagePrintSettings.AutoRotateOptions.DoNotRotate;
      TaskPrint.MessagePrintSettings.AutoCenterContent = presets.AutoCenterContentMessage;
      TaskPrint.MessagePrintSettings.PrintSizeModeOption = presets.PrintSizeModeMessage;
      TaskPrint.MessagePrintSettings.ScalingInPercent = presets.ScalingInPercentMessage;

      TaskPrint.AttachmentPrintSettings.AutoRotateOption = presets.AutoRotatePagesAttachments ? PagePrintSettings.AutoRotateOptions.DoAutoRotate : PagePrintSettings.AutoRotateOptions.DoNotRotate;
      TaskPrint.AttachmentPrintSettings.AutoCenterContent = presets.AutoCenterContentAttachments;
      TaskPrint.AttachmentPrintSettings.PrintSizeModeOption = presets.PrintSizeModeAttachments;
      TaskPrint.AttachmentPrintSettings.ScalingInPercent = presets.ScalingInPercentAttachments;
      TaskPrint.AttachmentPrintSettings.PrintImagesInActualSize = presets.PrintImagesInActualSize;
      TaskPrint.AttachmentPrintSettings.ShrinkOversizedImages = presets.ShrinkOversizedImages;
    }

    public Dictionary<ColumnInfo.ProfileProperties, string> GetValuesForCSVExport()
    {
      // The default profile is the baseline for every comparison below, so changing the
      // constructor's defaults changes which columns are exported.
      Profile profileDefault = new Profile();
      // Name is the only value always present before the empty-value filter runs.
      Dictionary<ColumnInfo.ProfileProperties, string> valuesForCSVExport = new Dictionary<ColumnInfo.ProfileProperties, string>() { { ColumnInfo.ProfileProperties.GeneralName, this.Name } };

      // The constructor never sets Comment, so the default is null; a null comment is skipped
      // here, while an empty string counts as different but is dropped by the final filter.
      if (!string.Equals(this.Comment, profileDefault.Comment))
      {
        valuesForCSVExport.Add(ColumnInfo.ProfileProperties.GeneralComment, this.Comment);
      }

      if (!this.Active.Equals(profileDefault.Active))
      {
        // Booleans are written in the importer's format, so an exported file can be read back by
        // the same code.
        valuesForCSVExport.Add(ColumnInfo.ProfileProperties.GeneralActive, Importer.GetBoolAsString(this.Active));
      }

      if (!this.StopProcessingAfterApplying.Equals(profileDefault.StopProcessingAfterApplying))
      {
        valuesForCSVExport.Add(ColumnInfo.ProfileProperties.GeneralStopProcessingAfterApplying, Importer.GetBoolAsString(this.StopProcessingAfterApplying));
      }

      // The same dictionary is handed to each sub-object in turn, which adds its own columns to
      // it.
      IAddValuesForCSVExport[] values = new IAddValuesForCSVExport[] { this.FolderManager, this.Filter, this.Notification, this.EmailManager, AutoReplyManager, this.TaskSaveAttachments, this.TaskSaveEmails, this.TaskPrint, TaskConfirm };

      foreach (IAddValuesForCSVExport value in values)
      {
        value.AddValuesForCSVExport(valuesForCSVExport);
      }

      // Drops null or empty values: an empty comment, for example, is added above but never
      // reaches the result.
      Dictionary<ColumnInfo.ProfileProperties, string> final = new Dictionary<ColumnInfo.ProfileProperties, string>();
      foreach (ColumnInfo.ProfileProperties key in valuesForCSVExport.Keys)
      {
        if (!string.IsNullOrEmpty(valuesForCSVExport[key]))
        {
          final.Add(key, valuesForCSVExport[key]);
        }
      }

      return final;
    }


    #region Auxiliary Methods

    /// <summary>
    /// Auxiliary method, returns the active task types concatenated as a string
    /// </summary>
    /// <returns></returns>
    public string GetTaskTypeAsString()
    {
      // Example: saving emails active, printing active with only PrintAttachments, confirm
      // inactive gives Email + ": 🖫 " + Anhänge + ": 🖶 "; if no task is active the result is
      // empty.
      string result = "";

      if (TaskSaveEmails.Active || (TaskPrint.Active && TaskPrint.PrintMessage))
      {
        result += SharedGlobalStrings.Email + ": ";
        result += TaskSaveEmails.Active ? "🖫 " : "";
        // Printing counts for a section only when TaskPrint.Active and that section's print flag
        // are both set.
        result += (TaskPrint.Active && TaskPrint.PrintMessage) ? "🖶 " : "";
      }

      if (TaskSaveAttachments.Active || (TaskPrint.Active && TaskPrint.PrintAttachments))
      {
        result += SharedGlobalStrings.Anhänge + ": ";
        result += TaskSaveAttachments.Active ? "🖫 " : "";
        result += (TaskPrint.Active && TaskPrint.PrintAttachments) ? "🖶 " : "";
      }

      if (TaskConfirm.Active)
      {
        // Unlike the other sections, no trailing space follows the symbol.
        result += SharedGlobalStrings.Link + ": 🖱";
      }

      return result;
    }
    #endregion
  }
}
