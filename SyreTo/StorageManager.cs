/*
 * Turns storage settings into a file path for an email or attachment: FixedPath, then the
 * Subfolders and Filename templates. In those templates, <Property> tags and <Property{a,b}> index
 * tags are replaced with values PropertyReader reads from a MailWrapper. GetTestPath runs the same
 * expansion on sample values to build a preview string, while the GetStoragePathCombined overloads
 * wrap an Outlook or Redemption mail and attachment and build the real path. Subject values used
 * in folder names can have configured prefixes stripped by EnsureCleanedUpSubject. The static
 * GetFilenameWith helpers produce a free name when the target exists, by numbering or by stamping
 * the processing date or time.
 */
using Redemption;
using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;

namespace SyreTo
{
    public class StorageManager
    {
        public enum StorageObjectType
        {
            EMail,
            Attachment
        }

        /// <summary>
        /// Only AddDateProcessed selects the date-only stamp in GetFilenameWithDateProcessed; every
        /// other value passed there gets date and time.
        /// </summary>
        public enum FileExistsOption
        {
            Overwrite,
            AddNumbering,
            Cancel,
            AddDateProcessed,
            AddTimeProcessed
        }

        public FileExistsOption ExistsOption { get; set; }
        public StorageObjectType ObjectType { get; set; }
        public string FixedPath { get; set; }
        public string Subfolders { get; set; }
        public string Filename { get; set; }
        public bool SaveAllAttachments { get; set; }

        /// <summary>
        /// New managers default to AddNumbering on name clashes and to not saving all attachments;
        /// FixedPath, Subfolders and Filename stay null until set.
        /// </summary>
        public StorageManager(StorageObjectType objectType)
        {
            this.ExistsOption = FileExistsOption.AddNumbering;
            this.ObjectType = objectType;
            this.SaveAllAttachments = false;
        }

        // for preview

        public string GetTestPath(Task.Types taskType, string fixedPath, string subFolders, string fileName, string fileExtension, string previewFilename, string previewSubject)
        {
            // Builds a preview path from sample values. The sample filename loses its extension
            // and special characters, the sample subject is cleaned, both go into a MailWrapper
            // for the task type, and the Subfolders and Filename templates are expanded against
            // it. An empty or blank fixedPath gives an empty preview.
            string testPath = "";
            MailWrapper mailWrapper = new MailWrapper(taskType, fileExtension);

            if (!string.IsNullOrWhiteSpace(previewFilename))
            {
                string previewFilenameWithoutExtension = Path.GetFileNameWithoutExtension(previewFilename);
                previewFilenameWithoutExtension = MailWrapper.GetPropertyWithoutSpecialCharacters(previewFilenameWithoutExtension);

                if (!string.IsNullOrWhiteSpace(fileExtension))
                {
                    // The dot before the cleaned extension is added only when
                    // ReplaceNonAlphaNumericsInProperties is set.
                    fileExtension = (Options.Instance.Other.ReplaceNonAlphaNumericsInProperties ? "." : "") + MailWrapper.GetPropertyWithoutSpecialCharacters(fileExtension);
                }

                mailWrapper.FileName = previewFilenameWithoutExtension + fileExtension;
            }

            if (!string.IsNullOrWhiteSpace(previewSubject))
            {
                mailWrapper.Subject = MailWrapper.GetPropertyWithoutSpecialCharacters(previewSubject);
            }

            subFolders = GetTestSubfolders(mailWrapper, subFolders);
            fileName = GetTestFilename(mailWrapper, fileName);

            if (!string.IsNullOrWhiteSpace(fixedPath))
            {
                // Any exception while building the path is logged, and the preview becomes
                // SharedGlobalStringsV1.VorschauNichtMöglich instead.
                try
                {
                    // sanitize path
                    if (fixedPath.StartsWith("/") && !fixedPath.EndsWith("/"))
                    {
                        fixedPath += "/";
                    }
                    // A path starting with a letter gets a trailing backslash, and a lone drive
                    // letter gets ":\", e.g. "D" becomes "D:\" and "D:\Mail" becomes "D:\Mail\".
                    if (Char.IsLetter(fixedPath[0]) && !fixedPath.EndsWith("\\"))
                    {
                        if (fixedPath.Length == 1)
                        {
                            fixedPath += @":\";
                        }
                        else
                        {
                            fixedPath += @"\";
                        }
                    }

                    testPath = Path.Combine(fixedPath, subFolders);
                    testPath = Path.Combine(testPath, fileName);
                    // Doubling '&' makes Windows Forms text show a literal ampersand instead of a
                    // mnemonic marker; the next step then turns "D:\Mail\a.pdf" into "D: \ Mail \
                    // a.pdf".
                    testPath = testPath.Replace("&", "&&");
                    // make it more easy to understand which directory or file the backslash belongs to
                    testPath = testPath.Replace(@"\", @" \ ");
                }
                catch (System.Exception ex)
                {
                    ErrorLog.Instance.Add(new ErrorLogItem(ex));
                    testPath = SharedGlobalStringsV1.VorschauNichtMöglich;
                }
            }
            return testPath;
        }

        private string GetTestSubfolders(MailWrapper wrapper, string subFolders)
        {
            // A null or empty template gives "". Otherwise plain tags are replaced first and index
            // tags second, and subject values pass through EnsureCleanedUpSubject in both steps.
            string testSubfolderPath = subFolders ?? "";

            if (!string.IsNullOrEmpty(subFolders))
            {

                PropertyReader reader = new PropertyReader();

                // remove blanks at begin and end
                testSubfolderPath = testSubfolderPath.Trim();

                foreach (PropertyReader.EmailProperty prop in Enum.GetValues(typeof(PropertyReader.EmailProperty)))
                {
                    testSubfolderPath = testSubfolderPath.Replace("<" + prop.ToString() + ">", EnsureCleanedUpSubject(prop, reader.GetPropertyValue(wrapper, prop, null)));
                }

                // get right slimmed treated strings (finds only index based regex matches; other properties have been treated yet)
                bool found;
                // Regex.Match finds only the first index tag of each property, and Replace swaps
                // only copies of that exact text. So a template with <Subject{0,5}> and
                // <Subject{2,3}> needs a second pass, and the loop repeats until a whole pass
                // finds no index tag. The \d* groups also accept empty bounds such as
                // <Subject{,5}>.
                do
                {
                    found = false;
                    foreach (PropertyReader.EmailProperty prop in Enum.GetValues(typeof(PropertyReader.EmailProperty)))
                    {
                        System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"(<" + prop.ToString() + "\\{(\\d*),(\\d*)\\}>)");
                        var match = regEx.Match(testSubfolderPath);

                        if (match.Success)
                        {
                            string completeString = match.Groups[0].Value;
                            string newString = reader.GetPropertyValue(wrapper, prop, match.Groups);

                            newString = EnsureCleanedUpSubject(prop, newString);

                            testSubfolderPath = testSubfolderPath.Replace(completeString, newString);
                            found = true;
                        }
                    }
                } while (found);
            }

            return testSubfolderPath;
        }

        /// <summary>
        /// Returns the value unchanged unless the property is Subject, SubjectPartL or SubjectPartR
        /// and RemovePrefixesOfSubjectsUsedForFolderNames is on. In that case it strips configured
        /// prefixes from the start, ignoring case. For example, with "RE:;FW:" the prefixes become
        /// "RE_" and "FW_", and "re_ FW_ Budget" ends as "Budget".
        /// </summary>
        private string EnsureCleanedUpSubject(PropertyReader.EmailProperty emailProperty, string propertyValue)
        {
            // remove fw/re and other prefixes of subjects if it's a subject and it's enabled in options
            string tagValue = propertyValue;
            if (
                    (new[] { PropertyReader.EmailProperty.Subject, PropertyReader.EmailProperty.SubjectPartL, PropertyReader.EmailProperty.SubjectPartR }.Contains(emailProperty))
                    && Options.Instance.Other.RemovePrefixesOfSubjectsUsedForFolderNames)
            {
                // Prefixes come from the semicolon list in UnwantedSubjectPrefixes, with ':'
                // turned into '_' and each entry trimmed; empty entries between semicolons are
                // dropped.
                var unwantedSubjectPrefixes = Options.Instance.Other.UnwantedSubjectPrefixes.Replace(':', '_').Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
                // do it until all occurrencies of the unwanted tags are removed
                var oldSubject = tagValue;
                // One pass can strip several prefixes in list order, but a prefix that appears
                // behind a later one needs another pass. With order RE_ then FW_, "FW_ RE_ x"
                // becomes "RE_ x" in pass 1 and "x" in pass 2, and pass 3 changes nothing and ends
                // the loop.
                do
                {
                    oldSubject = tagValue;
                    foreach (var word in unwantedSubjectPrefixes)
                    {
                        if (tagValue.StartsWith(word, StringComparison.CurrentCultureIgnoreCase))
                        {
                            tagValue = tagValue.Substring(word.Length).TrimStart();
                        }
                    }
                } while (oldSubject != tagValue);
            }

            return tagValue;
        }

        /// <summary>
        /// Expands the Filename template like GetTestSubfolders but without subject cleanup, and
        /// falls back to the FileName property when the template is empty. The wrapper's extension
        /// is always appended here, whereas GetFilename appends it only for attachments.
        /// </summary>
        private string GetTestFilename(MailWrapper wrapper, string fileName)
        {
            PropertyReader reader = new PropertyReader();

            string testFilename = fileName ?? "";

            if (!string.IsNullOrEmpty(fileName))
            {
                // remove blanks at begin and end
                testFilename = testFilename.Trim();

                // new tags have indexes
                foreach (PropertyReader.EmailProperty prop in Enum.GetValues(typeof(PropertyReader.EmailProperty)))
                {
                    testFilename = testFilename.Replace("<" + prop.ToString() + ">", reader.GetPropertyValue(wrapper, prop, null));
                }

                // get right slimmed treated strings (finds only index based regex matches; other properties have been treated yet)
                bool found;
                do
                {
                    found = false;
                    foreach (PropertyReader.EmailProperty prop in Enum.GetValues(typeof(PropertyReader.EmailProperty)))
                    {
                        System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"(<" + prop.ToString() + "\\{(\\d*),(\\d*)\\}>)");
                        var match = regEx.Match(testFilename);

                        if (match.Success)
                        {
                            string completeString = match.Groups[0].Value;

                            testFilename = testFilename.Replace(completeString, reader.GetPropertyValue(wrapper, prop, match.Groups));
                            found = true;
                        }
                    }
                } while (found);
            }
            else
            {
                // default Filename
                testFilename = reader.GetPropertyValue(wrapper, PropertyReader.EmailProperty.FileName, null);
            }

            return testFilename + wrapper.FileExtension;
        }

        // for saving with MAPI:
        // for attachment with Outlook attachments

        public string GetStoragePathCombined(MailItem mail, Attachment attachment, string commonFolderPath)
        {
            // With a common folder only the Filename template is used; FixedPath and Subfolders
            // are ignored.
            return Path.Combine(commonFolderPath, GetFilename(new MailWrapper(mail, attachment)));
        }

        public string GetStoragePathCombined(MailItem mail, Attachment attachment)
        {
            MailWrapper mailWrapper = new MailWrapper(mail, attachment);
            // get subdirectory names in Outlook format
            string subdirectoryPath = this.GetSubfolders(mailWrapper);
            // get filename
            string filename = GetFilename(mailWrapper);

            // Path.Combine drops earlier parts when a later part is rooted, so a Subfolders result
            // starting with a drive or a backslash replaces FixedPath, and a null FixedPath throws
            // ArgumentNullException.
            return Path.Combine(this.FixedPath, subdirectoryPath, filename);
        }

        // for saving with MAPI:
        // for attachment with Redemption attachments

        public string GetStoragePathCombined(RDOMail mail, RDOAttachment attachment, string commonFolderPath)
        {
            // Same as the Outlook overload, with the MailWrapper built from Redemption objects.
            return Path.Combine(commonFolderPath, GetFilename(new MailWrapper(mail, attachment)));
        }

        public string GetStoragePathCombined(RDOMail mail, RDOAttachment attachment)
        {
            MailWrapper mailWrapper = new MailWrapper(mail, attachment);
            // get subdirectory names in Outlook format
            string subdirectoryPath = this.GetSubfolders(mailWrapper);
            // get filename
            string filename = GetFilename(mailWrapper);

            // Same joining rules as the Outlook overload without a common folder.
            return Path.Combine(this.FixedPath, subdirectoryPath, filename);
        }

        private string GetSubfolders(MailWrapper mailWrapper)
        {
            // A null or empty Subfolders template means no subfolder, so the filename is joined
            // straight to FixedPath.
            string subdirectoryPath = Subfolders ?? "";

            if (!string.IsNullOrEmpty(Subfolders))
            {
                // get right strings
                subdirectoryPath = GetSubfolders(subdirectoryPath, mailWrapper);
            }

            return subdirectoryPath;
        }

        private string GetSubfolders(string subFolders, MailWrapper wrapper)
        {
            // There is no empty check here beyond the null fallback; the only caller passes a
            // non-empty template.
            string subdirectoryPath = subFolders ?? "";

            PropertyReader reader = new PropertyReader();

            // remove blanks at begin and end
            subdirectoryPath = subdirectoryPath.Trim();

            // new tags have indexes
            foreach (PropertyReader.EmailProperty prop in Enum.GetValues(typeof(PropertyReader.EmailProperty)))
            {
                subdirectoryPath = subdirectoryPath.Replace("<" + prop.ToString() + ">", EnsureCleanedUpSubject(prop, reader.GetPropertyValue(wrapper, prop, null)));
            }

            // get right slimmed treated strings (finds only index based regex matches; other properties have been treated yet)
            bool found;
            // Same repeat-until-no-match expansion of index tags as in GetTestSubfolders.
            do
            {
                found = false;
                foreach (PropertyReader.EmailProperty prop in Enum.GetValues(typeof(PropertyReader.EmailProperty)))
                {
                    System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"(<" + prop.ToString() + "\\{(\\d*),(\\d*)\\}>)");
                    var match = regEx.Match(subdirectoryPath);

                    if (match.Success)
                    {
                        string completeString = match.Groups[0].Value;
                        string newString = reader.GetPropertyValue(wrapper, prop, match.Groups);

                        newString = EnsureCleanedUpSubject(prop, newString);

                        subdirectoryPath = subdirectoryPath.Replace(completeString, newString);
                        found = true;
                    }
                }
            } while (found);

            return subdirectoryPath;
        }

        private string GetFilename(MailWrapper wrapper)
        {
            // Expands the Filename template, or falls back to the FileName property when it is
            // null or empty.
            string filename = Filename ?? "";

            PropertyReader reader = new PropertyReader();

            if (!string.IsNullOrEmpty(Filename))
            {
                // remove blanks at begin and end
                filename = filename.Trim();

                // new tags have indexes
                foreach (PropertyReader.EmailProperty prop in Enum.GetValues(typeof(PropertyReader.EmailProperty)))
                {
                    filename = filename.Replace("<" + prop.ToString() + ">", reader.GetPropertyValue(wrapper, prop, null));
                }

                // get right slimmed treated strings (finds only index based regex matches; other properties have been treated yet)
                bool found;
                do
                {
                    found = false;
                    foreach (PropertyReader.EmailProperty prop in Enum.GetValues(typeof(PropertyReader.EmailProperty)))
                    {
                        System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"(<" + prop.ToString() + "\\{(\\d*),(\\d*)\\}>)");
                        var match = regEx.Match(filename);

                        if (match.Success)
                        {
                            string completeString = match.Groups[0].Value;

                            filename = filename.Replace(completeString, reader.GetPropertyValue(wrapper, prop, match.Groups));
                            found = true;
                        }
                    }
                } while (found);
            }
            else
            {
                // default Filename
                filename = reader.GetPropertyValue(wrapper, PropertyReader.EmailProperty.FileName, null);
            }

            // append extension only with attachments
            if (ObjectType == StorageObjectType.Attachment)
            {
                // Only attachments get the wrapper's extension appended here; for EMail objects no
                // extension is added by this method.
                filename += wrapper.FileExtension;
            }

            return (filename);
        }


        /// <summary>
        /// Does not test the given name itself: it tries "(1)", "(2)" and so on before the
        /// extension until File.Exists is false. For example, C:\out\report.pdf gives
        /// C:\out\report(1).pdf, or report(2).pdf if that exists too.
        /// </summary>
        public static string GetFilenameWithNumber(string fileName)
        {
            int id = 0;
            string newFileName;
            bool performRenaming;
            bool mailHasExtension;
            string originalFileExtension;
            string internalFileName;
            string internalDirectoryName;

            mailHasExtension = Path.GetExtension(fileName) != string.Empty;
            originalFileExtension = Path.GetExtension(fileName);
            internalFileName = Path.GetFileNameWithoutExtension(fileName);
            internalDirectoryName = Path.GetDirectoryName(fileName);

            do
            {
                id++;
                if (mailHasExtension)
                {
                    newFileName = Path.Combine(internalDirectoryName, internalFileName + "(" + id + ")" + originalFileExtension);
                }
                else
                {
                    newFileName = Path.Combine(internalDirectoryName, fileName + "(" + id + ")");
                }

                performRenaming = File.Exists(newFileName);

            } while (performRenaming);

            return newFileName;
        }

        /// <summary>
        /// Stamps the name with the current local time as yyyy-MM-dd for AddDateProcessed or
        /// yyyy-MM-dd_HH-mm-ss for any other option, so report.pdf becomes report(yyyy-MM-dd).pdf.
        /// If that name exists, GetFilenameWithNumber adds a number after the stamp, giving
        /// report(yyyy-MM-dd)(1).pdf.
        /// </summary>
        public static string GetFilenameWithDateProcessed(string fileName, FileExistsOption fileExistsOption)
        {
            string DateProcessed;
            string newFileName;
            bool mailHasExtension;
            string originalFileExtension;
            string internalFileName;
            string internalDirectoryName;

            DateTime now = DateTime.Now;
            DateProcessed = now.ToString(fileExistsOption == FileExistsOption.AddDateProcessed ? "yyyy-MM-dd" : "yyyy-MM-dd_HH-mm-ss");

            mailHasExtension = Path.GetExtension(fileName) != string.Empty;
            originalFileExtension = Path.GetExtension(fileName);
            internalFileName = Path.GetFileNameWithoutExtension(fileName);
            internalDirectoryName = Path.GetDirectoryName(fileName);

            if (mailHasExtension)
            {
                newFileName = Path.Combine(internalDirectoryName, internalFileName + "(" + DateProcessed + ")" + originalFileExtension);
            }
            else
            {
                newFileName = Path.Combine(internalDirectoryName, fileName + "(" + DateProcessed + ")");
            }

            if (File.Exists(newFileName))
            {
                return GetFilenameWithNumber(newFileName);
            }
            else
            {
                return newFileName;
            }
        }

        /// <summary>
        /// True when the Filename template contains &lt;FileName&gt; or an index tag of
        /// FileNamePartL or FileNamePartR. A plain &lt;FileNamePartL&gt; without braces is not
        /// counted, and a blank template returns false.
        /// </summary>
        public bool GetUsesFileNameProperties()
        {
            if (string.IsNullOrWhiteSpace(this.Filename))
            {
                return false;
            }

            if (new System.Text.RegularExpressions.Regex(@"<" + PropertyReader.EmailProperty.FileName.ToString() + ">").Match(this.Filename).Success)
            {
                return true;
            }

            foreach (var property in new[]
            {
                PropertyReader.EmailProperty.FileNamePartL, PropertyReader.EmailProperty.FileNamePartR
            })
            {
                if (new System.Text.RegularExpressions.Regex(@"<" + property.ToString() + "\\{(\\d*),(\\d*)\\}>").Match(this.Filename).Success)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
