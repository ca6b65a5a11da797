/*
 * Makes sure each one-time notice is shown to the user at most once, keeping the set of notices
 * already shown as JSON in a current-user registry value. The constructor loads that set before
 * the notice texts are registered. Add records a new notice type, saves the set and then shows its
 * message box.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CysaVik
{
    public class DisplayedMessages
    {
        public enum MessageTypes { HRESULT_80080005 }
        public HashSet<MessageTypes> Items { get; set; } = new HashSet<MessageTypes>();
        private const string cValueName = "DisplayedMessages";
        public Dictionary<MessageTypes, string> _messageByType = new Dictionary<MessageTypes, string>();
        /// <summary>
        /// The registry path includes the application name plus its version, so each version keeps
        /// its own record of notices shown.
        /// </summary>
        private string cKeyPath = @"HKEY_CURRENT_USER\SOFTWARE\Ixvidex Software\" + AppData.AppNamePlusVersion;

        /// <summary>
        /// Shared instance; the public constructor still lets other code create more instances, and
        /// each one reads the registry again.
        /// </summary>
        public static readonly DisplayedMessages Instance = new DisplayedMessages();

        public DisplayedMessages()
        {
            Load();
            _messageByType.Add(MessageTypes.HRESULT_80080005, SharedGlobalStrings.HRESULT_80080005);
        }

        public void Add(MessageTypes messageType)
        {
            // A type already in the set is ignored silently. The set is saved before the box
            // appears, so the notice counts as shown even if displaying it fails.
            if (!Items.Contains(messageType))
            {
                Items.Add(messageType);
                Save();
                // Needs a text entry for the type in _messageByType, which the constructor fills.
                MessageBox.Show(_messageByType[messageType]);
            }
        }


        private void Load()
        {
            // The null default means a missing key or value leaves the set empty rather than
            // failing.
            string keyValue = (string)Registry.GetValue(cKeyPath, cValueName, null);
            if (!string.IsNullOrEmpty(keyValue))
            {
                try
                {
                    Items = JsonConvert.DeserializeObject<HashSet<MessageTypes>>(keyValue);
                }
                catch (Exception ex)
                {
                    ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                }

            }
        }

        private void Save()
        {
            try
            {
                string jsonResult = JsonConvert.SerializeObject(Items, Newtonsoft.Json.Formatting.Indented);
                Registry.SetValue(cKeyPath, cValueName, jsonResult, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
            }
        }



    }


}
