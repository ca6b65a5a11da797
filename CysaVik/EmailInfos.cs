using System.Collections.Generic;
using System.Linq;

namespace CysaVik
{
    /// <summary>
    /// The store of every mail the processor has seen, with its processing history, kept in one
    /// JSON file in the app data folder. A mail is known by its folder path and entry id, and, with
    /// message-id checking, by its message id.
    /// </summary>
    public class EmailInfos
    {
        public const string cFileName = "EmailInfos.json";

        private static EmailInfos _instance;
        private static readonly object _lock = new object();

        public static EmailInfos Instance
        {
            get
            {
                lock (_lock)
                {
                    return _instance ?? (_instance = Load());
                }
            }
        }

        public Dictionary<int, EmailInfo> Items { get; set; } = new Dictionary<int, EmailInfo>();

        private bool _hasChanges;

        private static EmailInfos Load()
        {
            new Serializer(AppData.GetAppDataPath(cFileName)).Load(out EmailInfos emailInfos);
            return emailInfos ?? new EmailInfos();
        }

        public int GetNewId()
        {
            lock (_lock)
            {
                return Items.Any() ? Items.Keys.Max() + 1 : 1;
            }
        }

        public void AddOrUpdate(EmailInfo emailInfo)
        {
            lock (_lock)
            {
                if (emailInfo.Id < 0)
                    emailInfo.Id = GetNewId();
                Items[emailInfo.Id] = emailInfo;
                _hasChanges = true;
            }
        }

        /// <summary>
        /// Returns the stored info of the mail, refreshed with what was just read from it, or
        /// stores the new one. The stored id, original folder and history stay.
        /// </summary>
        public EmailInfo GetExistingOrNewEmailInfo(EmailInfo emailInfo)
        {
            lock (_lock)
            {
                var existing = Items.Values.FirstOrDefault(e => e.GetHash() == emailInfo.GetHash() && !string.IsNullOrEmpty(e.EmailId))
                               ?? (Options.Instance.Processing.CheckMessageID && !string.IsNullOrEmpty(emailInfo.MessageId)
                                   ? Items.Values.FirstOrDefault(e => e.MessageId == emailInfo.MessageId) : null);
                if (existing != null)
                {
                    emailInfo.Id = existing.Id;
                    emailInfo.OriginalEmailFolderPath = existing.OriginalEmailFolderPath;
                    emailInfo.ProcessedItems = existing.ProcessedItems;
                }
                AddOrUpdate(emailInfo);
                return emailInfo;
            }
        }

        public bool GetContainsEntryId(string folderPath, string entryId)
        {
            if (string.IsNullOrEmpty(entryId))
                return false;
            lock (_lock)
            {
                return Items.Values.Any(e => e.EmailId == entryId && e.CurrentEmailFolderPath == folderPath);
            }
        }

        public bool GetContainsMessageId(string messageId)
        {
            if (string.IsNullOrEmpty(messageId))
                return false;
            lock (_lock)
            {
                return Items.Values.Any(e => e.MessageId == messageId);
            }
        }

        /// <summary>
        /// With reload, the store is read again from its file first, so another process's writes
        /// are seen.
        /// </summary>
        public IEnumerable<EmailInfo> GetEmailInfosEnumerated(bool reload)
        {
            lock (_lock)
            {
                if (reload && !_hasChanges)
                    Items = Load().Items;
                return Items.Values.ToList();
            }
        }

        public void Flush()
        {
            lock (_lock)
            {
                new Serializer(AppData.GetAppDataPath(cFileName)).Save(this);
                _hasChanges = false;
            }
        }

        /// <summary>
        /// Writes the store only when something was added or changed since the last write.
        /// </summary>
        public void ExportChangedOrNewItems()
        {
            lock (_lock)
            {
                if (_hasChanges)
                    Flush();
            }
        }
    }
}
