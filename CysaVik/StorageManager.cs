/*
 * Turns the storage settings for a saved email or attachment into concrete target paths and
 * preview strings. Those settings are a fixed path, a subfolder template, a file name template and
 * an exists option. GetSubfolders and GetFileName resolve the templates: they first fill content
 * placeholders from extraction rules, then email properties from a MailWrapper. The
 * GetStoragePathCombined methods join the results for real processing, while GetTestPath and
 * DoGetTestPath build a display preview. GetStorageManagers expands regex blocks in the subfolder
 * template into one copy per distinct subject match, tracking the pass in GenerationIndex. Static
 * helpers derive non-colliding names by numbering or date, and AddValuesForCSVExport writes only
 * non-default settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using CysaVik.Classes;
using CysaVik.Classes.CSV;
using Newtonsoft.Json;

namespace CysaVik
{
    /// <summary>
    /// Each instance is set up for one StorageObjectType. That type decides whether resolved file
    /// names get the attachment extension and which placeholder prefix counts as active content
    /// extraction.
    /// </summary>
    public class StorageManager
    {
        /// <summary>
        /// These backing fields stay null until a setter runs, which is why the properties below
        /// also map null to an empty string on get.
        /// </summary>
        private string _filename;
        private string _subfolders;
        private string _fixedPath;
        public StorageObjectType ObjectType { get; set; }
        /// <summary>
        /// Getter and setter both trim, so "  D:\Mail  " is stored and returned as "D:\Mail", and
        /// null becomes "".
        /// </summary>
        public string FixedPath { get { return (_fixedPath ?? "").Trim(); } set { _fixedPath = (value ?? "").Trim(); } }
        public string Subfolders { get { return (_subfolders ?? "").Trim(); } set { _subfolders = (value ?? "").Trim(); } }
        public string Filename { get { return (_filename ?? "").Trim(); } set { _filename = (value ?? "").Trim(); } }
        /// <summary>
        /// AddNumbering is the baseline that AddValuesForCSVExport compares against, so this option
        /// is exported only when it is set to another value.
        /// </summary>
        public FileExistsOption ExistsOption { get; set; } = FileExistsOption.AddNumbering;
        public bool SaveAllAttachments { get; set; }
        /// <summary>
        /// Passed unchanged to every MailWrapper built from TaskObjects; unlike the three path
        /// properties it is not trimmed.
        /// </summary>
        public string ParentFolderNameToStopAt { get; set; } = "";
        /// <summary>
        /// The attribute keeps this out of JSON, so each new instance starts at 1.
        /// GetStorageManagers uses it to build the $R{n}G{m} keys and raises it on every copy it
        /// creates.
        /// </summary>
        [JsonIgnore]
        public int GenerationIndex { get; set; } = 1;
        /// <summary>
        /// The extraction rules only take effect when GetHasActiveExtractionRules finds their
        /// placeholder prefix in Subfolders or Filename.
        /// </summary>
        public TextExtractionRules FileContentExtractionRules { get; set; } = new TextExtractionRules();

        /// <summary>
        /// Only the object type is set and every other property keeps its default.
        /// AddValuesForCSVExport relies on this when it builds a default instance for comparison.
        /// </summary>
        public StorageManager(StorageObjectType objectType)
        {
            ObjectType = objectType;
        }

        /// <summary>
        /// Adds one entry for each setting that differs from a freshly built StorageManager of the
        /// matching object type, so empty strings, false and AddNumbering produce no entry. Only
        /// SaveAttachment and SaveEmail add anything; other task types leave the dictionary
        /// unchanged. Dictionary.Add throws on a key that already exists, so each dictionary should
        /// receive this export once per task type.
        /// </summary>
        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues, Task.Types taskType)
        {
            if (taskType == Task.Types.SaveAttachment)
            {
                StorageManager saDefaultValueObject = new StorageManager(StorageObjectType.Attachment);
                // Exported as the enum's integer, for example Cancel becomes "2", so the member
                // order of FileExistsOption is part of the export format.
                if (!ExistsOption.Equals(saDefaultValueObject.ExistsOption))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsStorageExistsOption, ((int)ExistsOption).ToString());
                if (!string.Equals(FixedPath, saDefaultValueObject.FixedPath))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsStorageFixedPath, FixedPath);
                if (!string.Equals(Subfolders, saDefaultValueObject.Subfolders))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsStorageSubfolders, Subfolders);
                if (!string.Equals(Filename, saDefaultValueObject.Filename))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsStorageFilename, Filename);
                if (!SaveAllAttachments.Equals(saDefaultValueObject.SaveAllAttachments))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsStorageSaveAllAttachments, Importer.GetBoolAsString(SaveAllAttachments));
                if (!ParentFolderNameToStopAt.Equals(saDefaultValueObject.ParentFolderNameToStopAt))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveAttachmentsStorageParentFolderNameToStopAt, ParentFolderNameToStopAt);
                return;
            }
            if (taskType == Task.Types.SaveEmail)
            {
                StorageManager seDefaultValueObject = new StorageManager(StorageObjectType.EMail);

                if (!ExistsOption.Equals(seDefaultValueObject.ExistsOption))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveEmailsStorageExistsOption, ((int)ExistsOption).ToString());
                if (!string.Equals(FixedPath, seDefaultValueObject.FixedPath))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveEmailsStorageFixedPath, FixedPath);
                if (!string.Equals(Subfolders, seDefaultValueObject.Subfolders))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveEmailsStorageSubfolders, Subfolders);
                if (!string.Equals(Filename, seDefaultValueObject.Filename))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveEmailsStorageFilename, Filename);
                if (!string.Equals(ParentFolderNameToStopAt, seDefaultValueObject.ParentFolderNameToStopAt))
                    dictValues.Add(ColumnInfo.ProfileProperties.TaskSaveEmailsStorageParentFolderNameToStopAt, ParentFolderNameToStopAt);
            }
        }

        /// <summary>
        /// Builds the preview path from the values currently shown in the calling window. The
        /// passed subfolder and file name are written onto a copy, so regex blocks are expanded
        /// against the preview subject without changing this instance. Without a regex block the
        /// expansion returns just that copy. The final fallback below is reached only when a regex
        /// block matched nothing, and then it previews this instance with the unexpanded template.
        /// </summary>
        public string GetTestPath(Task.Types taskType, string fixedPath, string subFolders, string fileName, string fileExtension, string previewFilename, string previewSubject)
        {
            // das hier aufrufende Fenster übergibt nicht alle Properties an DoGetTestPath, wie zum Beispiel PlainTextImport (z.B. reine PrintSettings-Einstellungen des Reiter Anhang), daher
            // wird das StorageManager-Objekt mit den übergebenen Werten hier aktualisiert
            StorageManager copy = Serializer.GetObjectCopy(this);
            // The setters trim, so the copy holds trimmed text even if the window passed padded
            // values.
            copy.Subfolders = subFolders;
            copy.Filename = fileName;

            MailWrapper wrapper = new MailWrapper(taskType, fileExtension);
            // wenn der Vorschaufilename übergeben wurde, dann verwende diesen zum Erstellen der Vorschau
            // (um die Dateinamenproperties <FileNamePartL{x,x}> und <FileNamePartR{x,x}> fest hinzubekommen)
            if (!string.IsNullOrWhiteSpace(previewFilename))
            {
                string previewFilenameWithoutExtension = Path.GetFileNameWithoutExtension(previewFilename);
                previewFilenameWithoutExtension = MailWrapper.GetPropertyWithoutSpecialCharacters(previewFilenameWithoutExtension);

                if (!string.IsNullOrWhiteSpace(fileExtension))
                {
                    // then remove first dot (only for StringWrapper, not StringBuilder, Dots are ok in between)
                    fileExtension = (Options.Instance.Other.ReplaceNonAlphaNumericsInProperties ? "." : "") + MailWrapper.GetPropertyWithoutSpecialCharacters(fileExtension);
                    wrapper.FileExtension = fileExtension;
                }

                wrapper.FileName = previewFilenameWithoutExtension;
            }
            // wenn der Vorschaubetreff übergeben wurde, dann verwende diesen zum Erstellen der Vorschau
            // (um die Betreffproperties <SubjectL{x,x}> und <SubjectR{x,x}> fest hinzubekommen)
            if (!string.IsNullOrWhiteSpace(previewSubject))
            {
                wrapper.Subject = MailWrapper.GetPropertyWithoutSpecialCharacters(previewSubject);
            }

            // Called on the copy so that regex expansion sees the passed subfolders rather than
            // the stored Subfolders.
            List<StorageManager> storageManagers = copy.GetStorageManagers(wrapper);
            if (storageManagers.Any())
            {
                subFolders = storageManagers.First().Subfolders;
                fileName = storageManagers.First().Filename;
                // With three distinct subject matches, for example, only the first copy is
                // previewed, and the localized multiple-matches note is appended in parentheses.
                string multipleResultsPostfix = storageManagers.Count > 1 ? " (" + SharedGlobalStrings.MehrereRegexTreffer + ")" : "";
                // Runs on the expanded copy, so its own ObjectType and extraction rules apply;
                // fixedPath is the caller's argument, not FixedPath.
                string result = storageManagers.First().DoGetTestPath(taskType, fixedPath, subFolders, fileName, fileExtension, previewFilename, previewSubject);
                return result + multipleResultsPostfix;
            }

            return DoGetTestPath(taskType, fixedPath, subFolders, fileName, fileExtension, previewFilename, previewSubject);
        }

        /// <summary>
        /// Resolves the subfolder and file name templates against a preview wrapper and joins them
        /// under fixedPath. When fixedPath is blank the result is an empty string, even though the
        /// names were resolved. An extraction failure, or an exception while joining, returns a
        /// localized "preview not possible" text in place of a path.
        /// </summary>
        public string DoGetTestPath(Task.Types taskType, string fixedPath, string subFolders, string fileName, string fileExtension, string previewFilename, string previewSubject)
        {
            string path = "";
            MailWrapper wrapper = new MailWrapper(taskType, fileExtension);
            // wenn der Vorschaufilename übergeben wurde, dann verwende diesen zum Erstellen der Vorschau
            // (um die Dateinamenproperties <FileNamePartL{x,x}> und <FileNamePartR{x,x}> fest hinzubekommen)
            if (!string.IsNullOrWhiteSpace(previewFilename))
            {
                string previewFilenameWithoutExtension = Path.GetFileNameWithoutExtension(previewFilename);
                previewFilenameWithoutExtension = MailWrapper.GetPropertyWithoutSpecialCharacters(previewFilenameWithoutExtension);

                if (!string.IsNullOrWhiteSpace(fileExtension))
                {
                    // then remove first dot (only for StringWrapper, not StringBuilder, Dots are ok in between)
                    fileExtension = (Options.Instance.Other.ReplaceNonAlphaNumericsInProperties ? "." : "") + MailWrapper.GetPropertyWithoutSpecialCharacters(fileExtension);
                    wrapper.FileExtension = fileExtension;
                }

                wrapper.FileName = previewFilenameWithoutExtension;
            }
            // wenn der Vorschaubetreff übergeben wurde, dann verwende diesen zum Erstellen der Vorschau
            // (um die Betreffproperties <SubjectL{x,x}> und <SubjectR{x,x}> fest hinzubekommen)
            if (!string.IsNullOrWhiteSpace(previewSubject))
            {
                wrapper.Subject = MailWrapper.GetPropertyWithoutSpecialCharacters(previewSubject);
            }

            // Uses the overload without attachment content, so the preview depends only on
            // FileContentExtractionRules; on failure nothing further is computed.
            if (!ContentPlaceholders.TryGetContentPlaceholders(FileContentExtractionRules, out List<(string name, string content)> contentPlaceholders, out string errorMessage))
            {
                // bei Fehler die Vorschau abbrechen, es erscheint in der Vorschau der Fehler
                return SharedGlobalStrings.VorschauNichtMöglich + ": " + errorMessage;
            }

            subFolders = GetSubfolders(subFolders, wrapper, contentPlaceholders);
            fileName = GetFileName(fileName, wrapper, contentPlaceholders);
            if (!string.IsNullOrWhiteSpace(fixedPath))
            {
                try
                {
                    // some special handling of root pathes
                    if (fixedPath.StartsWith("/") && !fixedPath.EndsWith("/"))
                    {
                        fixedPath = fixedPath + "/";
                    }
                    // A leading letter is treated as a drive: "D" becomes "D:\", and "D:" or
                    // "D:\Mail" gets a trailing backslash, so Path.Combine appends the next part
                    // as a child.
                    if (char.IsLetter(fixedPath[0])  && !fixedPath.EndsWith("\\"))
                    {
                        if (fixedPath.Length == 1)
                        {
                            fixedPath = fixedPath + ":\\";
                        }
                        else
                        {
                            fixedPath = fixedPath + "\\";
                        }                        
                    }
                    

                    // GetSubfolders has trimmed leading separators from the subfolder part, so it
                    // is not treated as rooted and fixedPath stays in front.
                    path = Path.Combine(fixedPath, subFolders);
                    path = Path.Combine(path, fileName);
                    
                    //Encode &-Zeichen { -> &&
                    path = path.Replace("&", "&&");
                    // Backslashes are padded with spaces here; GetPathWithCleanedUpDelimiters
                    // later collapses " \" and "\ " back to a bare backslash.
                    path = path.Replace(@"\", @" \ ");
                }
                catch (Exception ex)
                {
                    // bei Fehler die Vorschau abbrechen, es erscheint in der Vorschau der Fehler
                    ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                    // The error text replaces the whole path. Because it starts with the "preview
                    // not possible" string, the email extension step below leaves it alone.
                    path = SharedGlobalStrings.VorschauNichtMöglich + ": " + ex.Message + " " + SharedGlobalStrings.KlickenSieGegebenenfallsAufVorschau;
                }
            }

            // bei E-Mails wird die Extension erst hier angehängt (nur wenn der Pfad nicht leer und nicht VorschauNichtMöglich ist),
            // bei Anhängen enthält der Dateiname die Extension bereits
            if (ObjectType == StorageObjectType.EMail &&
                !string.IsNullOrEmpty(path) &&
                !path.StartsWith(SharedGlobalStrings.VorschauNichtMöglich))
                path = path + wrapper.FileExtension;

            // FileContentExtraction ergibt durch fehlerhafte ERgebnisse manchmal Pfade mit "." oder " \" am Anfang
            path = GetPathWithCleanedUpDelimiters(path);
            return path;
        }

        /// <summary>
        /// Repeatedly collapses ".\", "\.", " \" and "\ " into a single backslash and trims dots
        /// and spaces from both ends. It loops because a replacement can create a new pattern. For
        /// example, "a. .\b" becomes "a. \b", then "a.\b", and only a second pass gives "a\b". Each
        /// pass shortens the string, so the loop ends.
        /// </summary>
        private static string GetPathWithCleanedUpDelimiters(string path)
        {
            while (path.Contains(@".\") || path.Contains(@"\.") || path.Contains(@" \") || path.Contains(@"\ "))
            {
                path = path.Replace(@".\", @"\").Replace(@"\.", @"\").Replace(@" \", @"\").Replace(@"\ ", @"\").Trim(new char[] { '.', ' ' });
            }

            return path;
        }

        /// <summary>
        /// A non-blank template is resolved through placeholders; otherwise the wrapper's own file
        /// name property is used, cleaned of special characters. For attachments the extension is
        /// appended after the first trim, so "Report. " plus ".pdf" gives "Report.pdf" rather than
        /// "Report..pdf".
        /// </summary>
        private string GetFileName(string fileName, MailWrapper wrapper, List<(string name, string content)> contentPlaceholders)
        {
            string fileNameResult;
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                fileNameResult = GetWithReplacedProperties(fileName.Trim(), wrapper, contentPlaceholders);
            }
            else
            {
                PropertyReader reader = new PropertyReader();
                fileNameResult = reader.GetPropertyValue(wrapper, PropertyReader.EmailProperty.FileName);
                fileNameResult = MailWrapper.GetPropertyWithoutSpecialCharacters(fileNameResult);
            }

            fileNameResult = fileNameResult.Trim(new char[] { '.', ' ' });
            if (ObjectType == StorageObjectType.Attachment)
            {
                // Extension-Dot sollte immer mit ProZess "eingebaut" werden, damit diese nicht entfernt werden kann
                fileNameResult = fileNameResult + wrapper.FileExtension.Trim().TrimEnd(new char[] { '.' });
            }
            // Invalid characters are removed only after the extension is added, and the following
            // trim drops any dot or space this leaves at either end.
            fileNameResult = MailWrapper.GetFileNameWithoutInvalidCharacters(fileNameResult);
            fileNameResult = fileNameResult.Trim(new char[] { '.', ' ' });
            return fileNameResult;
        }

        /// <summary>
        /// Content placeholders are replaced before email properties, so extracted text is in place
        /// before the email property pass runs over the string.
        /// </summary>
        private string GetWithReplacedProperties(string stringWithPlaceholders, MailWrapper wrapper, List<(string name, string content)> contentPlaceholders)
        {
            stringWithPlaceholders = PlaceholderReplacer.GetContentPlaceholdersReplaced(stringWithPlaceholders, contentPlaceholders);
            stringWithPlaceholders = PlaceholderReplacer.GetEmailPropertiesReplaced(stringWithPlaceholders, wrapper, true, false);
            return stringWithPlaceholders;
        }

        /// <summary>
        /// For email storage, or when no rule is active or referenced, this succeeds with an empty
        /// list, so templates resolve from email properties only. Otherwise the attachment contents
        /// from TaskObjects feed the extraction. Both out values are assigned first so that the
        /// early return is valid.
        /// </summary>
        private bool TryGetContentPlaceholders(TaskObjects taskObjects, out List<(string name, string content)> contentPlaceholders, out string errorMessage)
        {
            errorMessage = "";
            contentPlaceholders = new List<(string name, string content)>();
            if (ObjectType != StorageObjectType.Attachment || !GetHasActiveExtractionRules())
            {
                return true;
            }

            return ContentPlaceholders.TryGetContentPlaceholders(FileContentExtractionRules, taskObjects.AttachmentContentByName, out contentPlaceholders, out errorMessage);
        }

        /// <summary>
        /// Variant for a shared target folder: FixedPath and Subfolders are ignored and only the
        /// resolved file name is joined to commonFolderPath. If extraction fails it returns an
        /// empty string and passes the error message out.
        /// </summary>
        public string GetStoragePathCombinedO(TaskObjects taskObjects, string commonFolderPath, out string errorMessage)
        {
            if (!TryGetContentPlaceholders(taskObjects, out List<(string name, string content)> contentPlaceholders, out errorMessage))
            {
                return "";
            }

            MailWrapper wrapper = new MailWrapper(taskObjects, ParentFolderNameToStopAt, true);
            string fileName = GetFileName(Filename, wrapper, contentPlaceholders);
            return GetPathWithCleanedUpDelimiters(Path.Combine(commonFolderPath, fileName));
        }

        /// <summary>
        /// Joins FixedPath, the resolved subfolders and the file name. With an empty FixedPath,
        /// Path.Combine yields a path made of subfolders and file name only.
        /// </summary>
        public string GetStoragePathCombinedO(TaskObjects taskObjects, out string errorMessage)
        {
            if (!TryGetContentPlaceholders(taskObjects, out List<(string name, string content)> contentPlaceholders, out errorMessage))
            {
                return "";
            }

            MailWrapper wrapper = new MailWrapper(taskObjects, ParentFolderNameToStopAt, true);
            string subfolders = GetSubfolders(Subfolders, wrapper, contentPlaceholders);
            string fileName = GetFileName(Filename, wrapper, contentPlaceholders);
            return GetPathWithCleanedUpDelimiters(Path.Combine(FixedPath, subfolders, fileName));
        }

        /// <summary>
        /// Follows the same steps as the GetStoragePathCombinedO overload that takes
        /// commonFolderPath.
        /// </summary>
        public string GetStoragePathCombinedRDO(TaskObjects taskObjects, string commonFolderPath, out string errorMessage)
        {
            if (!TryGetContentPlaceholders(taskObjects, out List<(string name, string content)> contentPlaceholders, out errorMessage))
            {
                return "";
            }

            MailWrapper wrapper = new MailWrapper(taskObjects, ParentFolderNameToStopAt, true);
            string fileName = GetFileName(Filename, wrapper, contentPlaceholders);
            return GetPathWithCleanedUpDelimiters(Path.Combine(commonFolderPath, fileName));
        }

        /// <summary>
        /// Follows the same steps as the GetStoragePathCombinedO overload without a common folder.
        /// </summary>
        public string GetStoragePathCombinedRDO(TaskObjects taskObjects, out string errorMessage)
        {
            if (!TryGetContentPlaceholders(taskObjects, out List<(string name, string content)> contentPlaceholders, out errorMessage))
            {
                return "";
            }

            MailWrapper wrapper = new MailWrapper(taskObjects, ParentFolderNameToStopAt, true);
            string subfolders = GetSubfolders(Subfolders, wrapper, contentPlaceholders);
            string fileName = GetFileName(Filename, wrapper, contentPlaceholders);
            return GetPathWithCleanedUpDelimiters(Path.Combine(FixedPath, subfolders, fileName));
        }

        /// <summary>
        /// A blank template yields "". A resolved result has separators, spaces and dots trimmed
        /// from both ends, so "\Archive\2024\." becomes "Archive\2024" and cannot be read as rooted
        /// by Path.Combine.
        /// </summary>
        public string GetSubfolders(string subFolders, MailWrapper wrapper, List<(string name, string content)> contentPlaceholders)
        {
            string subFoldersResult = "";
            if (!string.IsNullOrWhiteSpace(subFolders))
            {
                subFoldersResult = GetWithReplacedProperties(subFolders.Trim(), wrapper, contentPlaceholders);
            }

            subFoldersResult = subFoldersResult.Trim(new char[] { '\\', '/', ' ', '.' });


            return subFoldersResult;
        }

        /// <summary>
        /// Counts up from 1 until File.Exists reports a free name, so the original name is never
        /// returned. For example, "C:\out\a.pdf" becomes "C:\out\a(1).pdf", or "a(2).pdf" if that
        /// file exists too.
        /// </summary>
        public static string GetFilenameWithNumber(string fileName)
        {
            int counter = 0;

            string newfileName;
            bool hasExtension = Path.GetExtension(fileName) != string.Empty;
            String extension = Path.GetExtension(fileName);
            String filenameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            String directory = Path.GetDirectoryName(fileName);

            do
            {
                counter++;

                if (hasExtension)
                {
                    newfileName = Path.Combine(directory, filenameWithoutExtension + "(" + counter.ToString() + ")" + extension);
                }
                else
                {
                    // Without an extension the counter is appended to the whole fileName argument
                    // rather than to the bare name.
                    newfileName = Path.Combine(directory, fileName + "(" + counter.ToString() + ")");
                }
            }
            while (File.Exists(newfileName));

            return newfileName;
        }

        /// <summary>
        /// AddDateProcessed inserts only the date as "(yyyy-MM-dd)"; any other option inserts date
        /// and time as "(yyyy-MM-dd_HH-mm-ss)". If the dated name exists, numbering is added on
        /// top, giving for example "a(yyyy-MM-dd)(1).pdf", so no existing file is overwritten.
        /// </summary>
        public static string GetFilenameWithDateProcessed(string fileName, FileExistsOption fileExistsOption, DateTime processedDate)
        {
            string dateProcessed = processedDate.ToString(fileExistsOption == FileExistsOption.AddDateProcessed ? "yyyy-MM-dd" : "yyyy-MM-dd_HH-mm-ss");
            bool hasExtension = Path.GetExtension(fileName) != string.Empty;
            string newfileName;
            string extension = Path.GetExtension(fileName);
            string filenameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            string directory = Path.GetDirectoryName(fileName);

            if (hasExtension)
            {
                newfileName = Path.Combine(directory, filenameWithoutExtension + "(" + dateProcessed + ")" + extension);
            }
            else
            {
                newfileName = Path.Combine(directory, fileName + "(" + dateProcessed + ")");
            }

            // falls das Dateiname-mit-Datum schon existiert muss GetFilenameWithNumber aufgerufen werden
            // sonst wird die Datei überschrieben
            if (!File.Exists(newfileName))
            {
                return newfileName;
            }

            return GetFilenameWithNumber(newfileName);
        }

        /// <summary>
        /// Returns true when Filename contains "&lt;FileName&gt;" or a "&lt;FileNamePartL{x,y}&gt;"
        /// or "&lt;FileNamePartR{x,y}&gt;" placeholder; a blank Filename returns false.
        /// </summary>
        public bool GetUsesFileNameProperties()
        {
            if (string.IsNullOrWhiteSpace(Filename))
            {
                return false;
            }
            Regex regex = new Regex("<" + PropertyReader.EmailProperty.FileName.ToString() + ">");
            Match match = regex.Match(Filename);
            if (match.Success)
            {
                return true;
            }

            // sonst Test auf <FileNamePartL{x,x}> und <FileNamePartR{x,x}>
            List<PropertyReader.EmailProperty> properties = new List<PropertyReader.EmailProperty> { PropertyReader.EmailProperty.FileNamePartL, PropertyReader.EmailProperty.FileNamePartR };
            foreach (PropertyReader.EmailProperty item in properties)
            {
                // \d* accepts empty numbers, so "<FileNamePartR{,}>" also counts as a match.
                regex = new Regex("<" + item.ToString() + @"\{(\d*),(\d*)\}>");
                match = regex.Match(Filename);
                if (match.Success)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Expands regex blocks in Subfolders into separate StorageManagers, one per distinct
        /// subject match, resolving one block per pass through a queue. Each created copy has the
        /// block removed, its group placeholders filled in and its GenerationIndex raised. The loop
        /// ends at the first queued item without a regex marker, and the queue then becomes the
        /// result.
        /// </summary>
        public List<StorageManager> GetStorageManagers(MailWrapper mailWrapper)
        {
            List<PropertyReader.EmailRegexProperty> GetEmailRegexProperties()
            {
                return System.Enum.GetValues(typeof(PropertyReader.EmailRegexProperty)).Cast<PropertyReader.EmailRegexProperty>().ToList();
            }

            bool GetSubFolderContainsRegex(string subfolders)
            {
                return GetEmailRegexProperties().Any(p => subfolders.Contains(PropertyReader.GetFullEmailRegexProperty(p)));
            }

            List<StorageManager> result = new List<StorageManager>();
            // Without a regex marker the result holds this instance itself, not a copy.
            if (!GetSubFolderContainsRegex(Subfolders))
            {
                result.Add(this);
            }
            else
            {
                StorageManager copy = Serializer.GetObjectCopy(this);
                Queue<StorageManager> storageManagers = new Queue<StorageManager>(new[] { copy });
                while (storageManagers.Any())
                {
                    // The front item is only peeked first, so the item that ends expansion stays
                    // in the queue and is part of the result.
                    StorageManager sm = storageManagers.Peek();
                    if (sm == null || !GetSubFolderContainsRegex(sm.Subfolders))
                    {
                        break;
                    }

                    sm = storageManagers.Dequeue();

                    // Only the regex property that appears first in the subfolders is resolved on
                    // each pass. The end marker is the first one after it, so nested regex blocks
                    // are not supported; without one the block runs to the end.
                    var regexProperty = GetEmailRegexProperties().Select(p => new { property = p, position = sm.Subfolders.IndexOf(PropertyReader.GetFullEmailRegexProperty(p)) }).Where(v => v.position > -1).OrderBy(v => v.position).First();
                    int startIndex = regexProperty.position;
                    int endIndex = sm.Subfolders.IndexOf(PropertyReader.GetRegexEndProperty(), startIndex);
                    // The end marker is searched for only after the start marker. If it is found,
                    // the template includes the marker itself; otherwise the template runs to the
                    // end of Subfolders.
                    endIndex = endIndex < 0 ? sm.Subfolders.Length : endIndex + PropertyReader.GetRegexEndProperty().Length;
                    string regexFullTemplateAsString = sm.Subfolders.Substring(startIndex, endIndex - startIndex);

                    // The pattern is the template with the start and end markers removed. The
                    // Regex constructor throws ArgumentException for an invalid pattern, and
                    // nothing here catches it.
                    Regex regexOn = new Regex(regexFullTemplateAsString.Replace(PropertyReader.GetFullEmailRegexProperty(regexProperty.property), "").Replace(PropertyReader.GetRegexEndProperty(), ""));
                    // The pattern is always applied to the wrapper's Subject, whichever regex
                    // property opened the block.
                    MatchCollection matches = regexOn.Matches(mailWrapper.Subject);
                    // nur die erste Regex-Property berücksichtigen
                    PropertyReader.EmailRegexProperty rp = regexProperty.property;
                    {
                        // Only RegexSubject enqueues copies. A dequeued item with any other regex
                        // property is not re-added, so it is left out of the result.
                        if (rp == PropertyReader.EmailRegexProperty.RegexSubject)
                        {
                            HashSet<string> processedStrings = new HashSet<string>();
                            foreach (Match match in matches)
                            {
                                // A match value already seen in this pass is skipped, so repeated
                                // text in the subject creates only one copy.
                                if (!processedStrings.Contains(match.Value))
                                {
                                    // matchgroups zählt auch den gesamten regex-match als eigene Gruppe mit
                                    // also logischerweise d<matchverzeichnis>/0 ( = Gesamttreffer) und d<matchverzeichnis>/1 ( = 1. Matchgroup)
                                    // gibt es aber keine Gruppe, dann wird die erste Gruppe als Platzhalter für den Gesamttreffer verwendet:
                                    // d<matchverzeichnis>/0 ( = Gesamttreffer = 1. Gruppe )
                                    copy = Serializer.GetObjectCopy(sm);
                                    // Example at generation 1: with subject "Order 123 and Order
                                    // 456" and pattern "Order (\d+)", each match has two groups.
                                    // The first copy gets "$R1G1" and "$1" replaced by "123", the
                                    // second by "456". With pattern "\d+" there is no group, so
                                    // group 0 is used and shifted to index 1.
                                    int firstMatchGroupindex = match.Groups.Count == 1 ? 0 : 1;
                                    int indexAdjustmentForUsedCountingMode = match.Groups.Count == 1 ? 1 : 0;
                                    for (int matchGroupsIndex = firstMatchGroupindex; matchGroupsIndex < match.Groups.Count; matchGroupsIndex++)
                                    {
                                        string value = match.Groups[matchGroupsIndex].Value.Trim();
                                        string key = $"$R{sm.GenerationIndex}G{matchGroupsIndex + indexAdjustmentForUsedCountingMode}";
                                        copy.Subfolders = copy.Subfolders.Replace(key, value);
                                        key = $"${matchGroupsIndex + indexAdjustmentForUsedCountingMode}";  // alte regex-Property überlagert wieder (, aber dennoch auch mit der neuen regex-Property)
                                        copy.Subfolders = copy.Subfolders.Replace(key, value);
                                    }
                                    // The whole regex block, markers included, is removed from the
                                    // copy, so it will not be found again on the next pass.
                                    copy.Subfolders = copy.Subfolders.Replace(regexFullTemplateAsString, "");
                                    // Raising the generation lets nested templates refer to the
                                    // groups of the next regex as $R2G… (the copy starts at 1).
                                    copy.GenerationIndex = sm.GenerationIndex + 1;
                                    storageManagers.Enqueue(copy);

                                    processedStrings.Add(match.Value);
                                }
                            }
                        }
                    }
                }
                // If nothing matched, the queue is empty and an empty list is returned, which
                // GetTestPath handles by previewing the unexpanded template.
                result = storageManagers.ToList();
            }

            return result;
        }

        /// <summary>
        /// The prefix depends on the object type: file content for attachments, message text for
        /// emails. The result is true only when the rules are active, at least one rule exists, and
        /// the prefix appears in Subfolders or Filename.
        /// </summary>
        public bool GetHasActiveExtractionRules()
        {
            string contentPlaceholderPrefix = TextExtractionRule.GetPlaceholderPrefix(ObjectType == StorageObjectType.Attachment ? TextExtractionRule.ContentTypes.FileContent : TextExtractionRule.ContentTypes.MessageText);

            return FileContentExtractionRules.Active && FileContentExtractionRules.Items.Any() && (Subfolders.Contains(contentPlaceholderPrefix) || Filename.Contains(contentPlaceholderPrefix));
        }

        /// <summary>
        /// Values are exported as integers (Overwrite 0 through AddTimeProcessed 4), so reordering
        /// members changes exported profiles.
        /// </summary>
        public enum FileExistsOption
        {
            Overwrite,
            AddNumbering,
            Cancel,
            AddDateProcessed,
            AddTimeProcessed
        }

        /// <summary>
        /// Attachment adds the file extension in GetFileName; EMail gets its extension appended in
        /// DoGetTestPath.
        /// </summary>
        public enum StorageObjectType
        {
            EMail,
            Attachment
        }
    }
}
