/*
 * Resolves per-user folders and file paths for the application, the working directory, a sanitized
 * user name and processes in the current session. GetTempDirectory reads the configured working
 * directory from Options, falls back to a fixed folder under local app data, tries to create it on
 * every call, and uses two shared static fields so that at most one error box appears in each
 * window of about a minute. GetTempPath, GetAlternativeTempPath and GetTempFileName all go through
 * GetTempDirectory, so each of them may create the folder or show that message. GetChannelName
 * builds on GetUserName, and the process helpers only consider processes whose session id matches
 * the current one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;

namespace CysaVik
{
    public static class AppData
    {
        ///     <summary>
        ///     Anwendungsname.
        ///     </summary>
        public const string cAppName = "Automatic Email Processor";
        /// <summary>
        /// cVersion is part of both AppNamePlusVersion and the backup folder name, so changing it
        /// moves the app data and backup folders.
        /// </summary>
        public const int cVersion = 2;

        /// <summary>
        /// Evaluates to "Automatic Email Processor 2" and is used as the subfolder name under
        /// roaming app data.
        /// </summary>
        public static string AppNamePlusVersion { get; } = string.Format("{0} {1}", cAppName, cVersion);

        ///     <summary>
        ///     Name des Arbeitsverzeichnisordners
        ///     </summary>
        private const string cLocalTempFolderName = "IxvidexSoftware";

        /// <summary>
        /// Start of the current error-message window; MinValue makes the very first call open a new
        /// window.
        /// </summary>
        private static DateTime _lastTimeWorkingDirErrorMessageDisplayed = DateTime.MinValue;
        /// <summary>
        /// Set once a message has been shown in the current window and cleared when a new window
        /// opens; while set, further failures are neither logged nor shown.
        /// </summary>
        private static bool _hasDisplayedWorkingDirErrorMessage = false;

        ///     <summary>
        ///     Gibt das Anwendungsdatenverzeichnis zurück.
        ///     </summary>
        public static string GetAppDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppNamePlusVersion);
        }

        public static string GetAppDataPath(string fileName)
        {
            return Path.Combine(GetAppDataDirectory(), fileName);
        }

        ///     <summary>
        ///     Gibt den Pfad des standardmäßigen Arbeitsverzeichnisordners zurück.
        ///     </summary>
        private static string GetDefaultTempDirectory()
        {
            // Unlike GetAppDataDirectory, this uses local rather than roaming app data and a fixed
            // folder name without the version.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), cLocalTempFolderName);
        }

        ///     <summary>
        ///     Gibt das Arbeitsverzeichnis der Anwendung zurück.
        ///     </summary>
        /// <remarks>Workaround: Fehlermeldungen in vielfachen Abständen verhindern!</remarks>
        public static string GetTempDirectory()
        {
            // A whitespace-only setting counts as unset, so the default folder is used.
            string tempDir = !string.IsNullOrWhiteSpace(Options.Instance.General.WorkingDir) ? Options.Instance.General.WorkingDir : GetDefaultTempDirectory();
            string error = "";

            // Runs before the create attempt, so a window older than one minute is reset before a
            // new failure is judged; a failure every 30 seconds therefore shows a message only
            // about every other minute.
            if ((DateTime.Now - _lastTimeWorkingDirErrorMessageDisplayed).TotalMinutes > 1)
            {
                _lastTimeWorkingDirErrorMessageDisplayed = DateTime.Now;
                _hasDisplayedWorkingDirErrorMessage = false;
            }

            try
            {
                // CreateDirectory succeeds without change when the folder already exists, so this
                // runs on every lookup.
                Directory.CreateDirectory(tempDir);
            }
            catch (UnauthorizedAccessException e)
            {
                // Within one window only the first failure is logged and turned into a message;
                // later failures of any kind are swallowed.
                if (!_hasDisplayedWorkingDirErrorMessage)
                {
                    ErrorLog.Instance.Add(new ErrorLogItem(e, ""));
                    error = string.Format(SharedGlobalStrings.FehlendeRechteFürDenZugriffAufDasArbeitsverzeichnisXYZ, tempDir);
                }
            }
            catch (DirectoryNotFoundException e)
            {
                if (!_hasDisplayedWorkingDirErrorMessage)
                {
                    ErrorLog.Instance.Add(new ErrorLogItem(e, ""));
                    error = string.Format(SharedGlobalStrings.DasArbeitsverzeichnisXYZKannNichtErstelltWerden, tempDir);
                }
            }
            catch (Exception e)
            {
                if (!_hasDisplayedWorkingDirErrorMessage)
                {
                    ErrorLog.Instance.Add(new ErrorLogItem(e, ""));
                    error = string.Format(SharedGlobalStrings.FehlerBeimZugriffAufDasArbeitsverzeichnisXYZ, tempDir) + ": " + e.Message;
                }
            }

            // The flag is set only here, once a message is actually produced, and the box uses
            // DefaultDesktopOnly so it appears on the default desktop.
            if (!string.IsNullOrEmpty(error))
            {
                _hasDisplayedWorkingDirErrorMessage = true;
                MessageBox.Show(error, cAppName + ": " + SharedGlobalStrings.Fehler, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                                MessageBoxOptions.DefaultDesktopOnly);
            }

            // The path is returned even when creation failed, so callers can receive a folder that
            // does not exist.
            return tempDir;
        }

        public static string GetTempPath(string fileName)
        {
            return Path.Combine(GetTempDirectory(), fileName);
        }

        /// <summary>
        /// Builds the same path as GetTempPath.
        /// </summary>
        public static string GetAlternativeTempPath(string fileName)
        {
            return Path.Combine(GetTempDirectory(), fileName);
        }

        public static string GetTempFileName()
        {
            // Only builds a unique GUID-based name ending in ".tmp"; no file is created.
            return Path.Combine(GetTempDirectory(), Guid.NewGuid().ToString() + ".tmp");
        }

        public static string GetDefaultBackupDirectory()
        {
            // Gives "Automatic Email Processor 2 - Backups" directly under roaming app data,
            // beside the app data folder rather than inside it.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), cAppName + " " + cVersion + @" - Backups");
        }

        /// <summary>
        /// Gibt die Pause zwischen einzelnen Schritten bei Aktionen, welche in Word ausgeführt werden, in Millisekungen zurück.
        /// </summary>
        public static int GetWordPause()
        {
            // Integer division by three: a setting of 1000 gives 333, and any value below 3 gives
            // 0.
            return Options.Instance.Processing.PauseBetweenWordProcessingSteps / 3;
        }

        public static string GetChannelName()
        {
            // The suffix is the filtered user name, so an empty name leaves only the prefix.
            return "IXDEVOServerChannel" + GetUserName();
        }

        /// <summary>
        /// Gibt den Namen des angemeldeten Benutzers zurück.
        /// </summary>
        public static string GetUserName()
        {
            string userName = "";

            try
            {
                string un = WindowsIdentity.GetCurrent().Name;
                for (int i = 0; i < un.Length; i++)
                {
                    char c = un[i];
                    if (char.IsLetter(c) || char.IsDigit(c))
                    {
                        userName += c.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(e, ""));
            }

            // Environment.UserName is tried only when the identity yielded no letters or digits at
            // all.
            if (!string.IsNullOrEmpty(userName))
            {
                return userName;
            }

            try
            {
                string un = Environment.UserName;
                for (int i = 0; i < un.Length; i++)
                {
                    char c = un[i];
                    if (char.IsLetter(c) || char.IsDigit(c))
                    {
                        userName += c.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(e, ""));
            }

            // Can be empty when both sources fail or contain no letters or digits.
            return userName;
        }

        public static int GetProcessCount(string applicationName)
        {
            Process currentProcess = Process.GetCurrentProcess();
            // Counts only processes in the caller's session; the current process is included when
            // its name matches.
            return Process.GetProcessesByName(applicationName).Where(prc => prc.SessionId == currentProcess.SessionId).Count();
        }

        public static void KillProcess(string applicationName)
        {
            Process currentProcess = Process.GetCurrentProcess();
            var processes = Process.GetProcessesByName(applicationName).Where(prc => prc.SessionId == currentProcess.SessionId);

            foreach (var p in processes)
            {
                // Every matching process in the session is killed, including the current process
                // if it has the given name.
                p.Kill();
                p.Refresh();
            }
        }

        public static List<int> GetProcessIds(string applicationName)
        {
            Process currentProcess = Process.GetCurrentProcess();
            // Returns a snapshot of ids taken at call time.
            return Process.GetProcessesByName(applicationName).Where(prc => prc.SessionId == currentProcess.SessionId).Select(p => p.Id).ToList();
        }
    }
}
