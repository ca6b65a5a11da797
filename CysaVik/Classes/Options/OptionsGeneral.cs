/*
 * General application settings whose constructor takes defaults from the environment: start with
 * Windows is turned off in ICA or RDP sessions, and the language follows the installed UI culture.
 * UpdateRegistry writes the StartWithWindows choice to the current user's Run key, which Windows
 * reads at logon. It has to be called after that property changes, because the setter alone
 * touches nothing.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Forms;

namespace CysaVik.Classes.Options
{
    public class OptionsGeneral
    {
        public string Language { get; set; }
        public bool StartWithWindows { get; set; }
        public bool StartToTray { get; set; }
        public bool MinimizeToTray { get; set; }
        public bool CloseToTray { get; set; }
        public string WorkingDir { get; set; }

        public string CentrallyManagedProfileFile { get; set; }
        public bool AllowEditingOfCentrallyManagedProfileFile { get; set; }

        public OptionsGeneral()
        {
            StartWithWindows = GetShouldStartWithWindows();
            StartToTray = false;
            MinimizeToTray = true;
            CloseToTray = true;
            Language = GetSystemLanguage();
            WorkingDir = "";
            CentrallyManagedProfileFile = "";
            AllowEditingOfCentrallyManagedProfileFile = false;
        }

        /// <summary>
        /// SESSIONNAME is cut to its first three letters in upper case, so "RDP-Tcp#0" gives RDP
        /// and false, and "Console" gives CON and true. If the variable is missing or shorter than
        /// three letters, an exception is thrown inside the try and the method returns true.
        /// </summary>
        private static bool GetShouldStartWithWindows()
        {
            try
            {
                var session = Environment.GetEnvironmentVariable("SESSIONNAME").ToUpper().Substring(0, 3);

                switch (session)
                {
                    case "ICA": return false;
                    case "RDP": return false;
                    case "CON": return true;
                    default: return true;
                }
            }
            catch
            {
                return true;
            }
        }

        public static string GetSystemLanguage()
        {
            // Deutsch is also the result when reading the culture fails, since the exception is
            // only logged.
            string systemLanguage = "Deutsch";

            try
            {
                if (CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.Equals("de", StringComparison.CurrentCultureIgnoreCase))
                {
                    systemLanguage = "Deutsch";
                }
                else
                {
                    systemLanguage = "English";
                }
            }
            catch (Exception exception)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(exception));
            }

            return systemLanguage;
        }

        public void UpdateRegistry()
        {
            try
            {
                RegistryKey registry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);

                if (registry != null)
                {
                    if (this.StartWithWindows)
                    {
                        string fileName = Application.ExecutablePath;
                        registry.SetValue("Automatic Email Processor", fileName);
                    }
                    else
                    {
                        var valueName = "Automatic Email Processor";

                        // DeleteValue throws when the value is absent, so the name is checked
                        // first and turning the option off twice raises no error.
                        if (registry.GetValueNames().Contains(valueName))
                        {
                            registry.DeleteValue(valueName);
                        }
                    }

                    registry.Close();
                }
            }
            catch (Exception exception)
            {
                // Failures are logged and shown to the user but not rethrown, so callers can't
                // tell whether the Run entry changed.
                ErrorLog.Instance.Add(new ErrorLogItem(exception));
                MessageBox.Show(SharedGlobalStrings.FehlerBeimZugriffAufDieRegistry + ": " + exception.Message);
            }
        }
    }
}
