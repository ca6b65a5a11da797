// Stand-in for: Redemption (RDO, Dmitry Streblechenko's MAPI library), backed by the same on-disk
// mailbox as the Outlook stand-in (OutlookStub.MailStore). An RDOSession works once MAPIOBJECT is
// set from Outlook's NameSpace.MAPIOBJECT. Only the members the product calls. Collections are 1-based.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using OutlookStub;

namespace Redemption
{
    public enum rdoAttachmentType { olByValue = 1, olByReference = 4, olEmbeddedItem = 5, olOLE = 6 }
    public enum rdoSaveAsType { olTXT = 0, olRTF = 1, olTemplate = 2, olMSG = 3, olDoc = 4, olHTML = 5, olVCard = 6, olVCal = 7, olICal = 8, olMSGUnicode = 9, olMHTML = 10, olRFC822 = 1024, olTNEF = 1025, olHTMLEmbeddedImages = 1026 }
    public enum rdoDefaultFolders { olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderDrafts = 16, olFolderJunk = 23 }
    public enum rdoMarkInterval { olMarkToday = 0, olMarkTomorrow = 1, olMarkThisWeek = 2, olMarkNextWeek = 3, olMarkNoDate = 4, olMarkComplete = 5 }
    public enum rdoAccountCategory { acStore = 1, acMail = 2, acAddressBook = 3 }

    public static class RedemptionLoader
    {
        public static RDOSession new_RDOSession() => new RDOSession();
        public static MAPITable new_MAPITable() => new MAPITable();
    }

    public class RDOSession
    {
        object _mapi;
        /// <summary>Outlook's NameSpace.MAPIOBJECT logs the session on to the same store; null logs off.</summary>
        public object MAPIOBJECT
        {
            get => _mapi;
            set
            {
                if (value != null && !(value is MapiLogon)) throw new COMException("MAPIOBJECT is not a MAPI session.");
                _mapi = value;
            }
        }

        internal void CheckLogon()
        {
            if (_mapi == null) throw new COMException("Error in IMAPISession: MAPI_E_NOT_INITIALIZED (RDOSession is not logged on).", unchecked((int)0x80040605));
        }

        public RDOStores Stores { get { CheckLogon(); return new RDOStores(this); } }
        public RDOAccounts Accounts { get { CheckLogon(); return new RDOAccounts(); } }

        public RDOFolder GetDefaultFolder(rdoDefaultFolders FolderType)
        {
            CheckLogon();
            return new RDOFolder2(this, MailStore.DefaultFolder((int)FolderType));
        }

        public RDOFolder GetFolderFromPath(string Path)
        {
            CheckLogon();
            var dir = MailStore.DirFromFolderPath(Path, false);
            if (dir == null) throw MailStore.NotFound("folder " + Path);
            return new RDOFolder2(this, dir);
        }

        public RDOMail GetMessageFromID(string EntryIDMessage, object EntryIDStore = null, object Flags = null)
        {
            CheckLogon();
            var path = MailStore.FindMail(EntryIDMessage);
            if (path == null) throw MailStore.NotFound("EntryID " + EntryIDMessage);
            return RDOMail.Wrap(this, new MailData(path));
        }

        /// <summary>Opens an .msg (MsgReader) or .eml (MimeKit) file; CreateNew starts an empty message saved there as .msg.</summary>
        public RDOMail GetMessageFromMsgFile(string FileName, bool CreateNew = false)
        {
            if (CreateNew)
            {
                var d = MailData.Draft(null);
                d.Detached = true;
                d.SourceFile = FileName;
                d.WriteMsg(FileName);
                return RDOMail.Wrap(this, d);
            }
            return RDOMail.Wrap(this, MailData.FromFile(FileName));
        }
    }

    public class RDOStores : IEnumerable
    {
        readonly RDOSession _s;
        internal RDOStores(RDOSession s) { _s = s; }
        /// <summary>
        /// This stub always has exactly one store. Redemption counts every store in the profile.
        /// </summary>
        public int Count => 1;
        public RDOStore this[object Index]
        {
            get
            {
                if (Index is string n ? !string.Equals(n, MailStore.Name, StringComparison.OrdinalIgnoreCase) : Convert.ToInt32(Index) != 1)
                    throw MailStore.NotFound("store " + Index);
                return new RDOStore2(_s);
            }
        }
        public IEnumerator GetEnumerator() => new[] { new RDOStore2(_s) }.GetEnumerator();
    }

    public class RDOStore
    {
        internal readonly RDOSession S;
        internal RDOStore(RDOSession s) { S = s; }
        public string Name => MailStore.Name;
        public string EntryID => MailStore.StoreId;
        public RDOFolder IPMRootFolder => new RDOFolder2(S, MailStore.Root);
    }

    public class RDOStore2 : RDOStore
    {
        internal RDOStore2(RDOSession s) : base(s) { }
        /// <summary>Path below the store root ("Inbox\Sub"); CreateIfNotExists makes missing folders.</summary>
        public RDOFolder GetFolderFromPath(string Path, bool CreateIfNotExists = false)
        {
            var dir = MailStore.DirFromFolderPath(Path, CreateIfNotExists);
            if (dir == null) throw MailStore.NotFound("folder " + Path);
            return new RDOFolder2(S, dir);
        }
    }

    public class RDOFolder
    {
        internal readonly RDOSession S;
        internal readonly string Dir;
        internal RDOFolder(RDOSession s, string dir) { S = s; Dir = dir; }
        public string Name => MailStore.IsRoot(Dir) ? "IPM_SUBTREE" : MailStore.FolderName(Dir);
        public string FolderPath => MailStore.FolderPath(Dir);
        /// <summary>
        /// EntryID here is the folder path itself, the same text as FolderPath. Redemption gives a
        /// hexadecimal entry ID string instead.
        /// </summary>
        public string EntryID => MailStore.FolderPath(Dir);
        public string StoreID => MailStore.StoreId;
        public RDOFolders Folders => new RDOFolders(S, Dir);
        public RDOItems Items => new RDOItems(S, Dir, Filter.Sort(MailStore.MailFiles(Dir).ToList(), "ReceivedTime", false));
        /// <summary>The parent folder; null above the store's root folder.</summary>
        public dynamic Parent => MailStore.IsRoot(Dir) ? null : new RDOFolder2(S, Path.GetDirectoryName(Dir));
    }

    public class RDOFolder2 : RDOFolder
    {
        internal RDOFolder2(RDOSession s, string dir) : base(s, dir) { }
    }

    public class RDOFolders : IEnumerable
    {
        readonly RDOSession _s;
        readonly string _dir;
        internal RDOFolders(RDOSession s, string dir) { _s = s; _dir = dir; }
        public int Count => MailStore.SubDirs(_dir).Length;
        public RDOFolder this[object Index]
        {
            get
            {
                var dirs = MailStore.SubDirs(_dir);
                if (Index is string name)
                {
                    var d = dirs.FirstOrDefault(x => string.Equals(Path.GetFileName(x), name, StringComparison.OrdinalIgnoreCase));
                    return d == null ? null : new RDOFolder2(_s, d);
                }
                var i = Convert.ToInt32(Index);
                if (i < 1 || i > dirs.Length) throw new IndexOutOfRangeException("Index out of bounds.");
                return new RDOFolder2(_s, dirs[i - 1]);
            }
        }
        /// <summary>
        /// Type is ignored, so the new folder is only a directory under this folder. Redemption
        /// uses Type to choose the kind of folder it creates.
        /// </summary>
        public RDOFolder Add(string Name, object Type = null)
        {
            var d = Path.Combine(_dir, Name);
            if (Directory.Exists(d)) throw new COMException("MAPI_E_COLLISION: a folder with this name already exists.");
            Directory.CreateDirectory(d);
            return new RDOFolder2(_s, d);
        }
        public IEnumerator GetEnumerator() => MailStore.SubDirs(_dir).Select(d => new RDOFolder2(_s, d)).GetEnumerator();
    }

    public class RDOItems : IEnumerable
    {
        readonly RDOSession _s;
        internal readonly string Dir;
        internal List<string> Paths;
        internal RDOItems(RDOSession s, string dir, List<string> paths) { _s = s; Dir = dir; Paths = paths; }
        public int Count => Paths.Count;
        public RDOMail this[object Index]
        {
            get
            {
                var i = Convert.ToInt32(Index);
                if (i < 1 || i > Paths.Count) throw new IndexOutOfRangeException("Index out of bounds.");
                return RDOMail.Wrap(_s, new MailData(Paths[i - 1]));
            }
        }
        public RDOItems Restrict(string Filter)
        {
            var f = OutlookStub.Filter.Parse(Filter);
            return new RDOItems(_s, Dir, Paths.Where(p => File.Exists(p) && f(ItemInfo.Get(p))).ToList());
        }
        public void Sort(object Columns, object Descending = null) => Paths = OutlookStub.Filter.Sort(Paths, Convert.ToString(Columns), Descending is bool b && b);
        /// <summary>A new message in this folder, stored on Save.</summary>
        public RDOMail Add(object Type = null) => RDOMail.Wrap(_s, MailData.Draft(Dir));
        public IEnumerator GetEnumerator() => Paths.Where(File.Exists).Select(p => RDOMail.Wrap(_s, new MailData(p))).ToList().GetEnumerator();
    }

    public interface IRDOMail
    {
        void Delete(object DeleteFlags = null);
    }

    public class RDOMail : IRDOMail
    {
        internal readonly MailData D;
        readonly RDOSession _s;
        internal RDOMail(RDOSession s, MailData d) { _s = s; D = d; }
        internal static RDOMail Wrap(RDOSession s, MailData d) => d.IsSmime ? new RDOEncryptedMessage(s, d) : new RDOMail(s, d);

        public RDOSession Session => _s;
        public string EntryID => D.EntryID;
        public string MessageClass => D.MessageClass;
        public dynamic Parent => D.FolderDir == null ? null : new RDOFolder2(_s, D.FolderDir);
        public string Subject { get => D.Message.Subject ?? ""; set => D.Message.Subject = value; }
        public string Body { get => D.Body; set => D.Body = value; }
        public string HTMLBody { get => D.HTMLBody; set => D.HTMLBody = value; }
        public string RTFBody { get => D.RTFBody; set => D.RTFBody = value; }
        /// <summary>OlBodyFormat numbers.</summary>
        public int BodyFormat { get => D.BodyFormat; set => D.BodyFormat = value; }
        public int Importance { get => D.Importance; set => D.Importance = value; }
        public int InternetCodepage { get => D.InternetCodepage; set => D.InternetCodepage = value; }
        public string SenderName => D.SenderName;
        public string SenderEmailAddress => D.SenderAddress;
        /// <summary>
        /// This stub always gives SMTP. Redemption reports the sender's actual address type, such
        /// as EX for an Exchange sender.
        /// </summary>
        public string SenderEmailType => "SMTP";
        public RDOAddressEntry Sender => D.SenderMailbox == null ? null : new RDOAddressEntry(D.SenderMailbox);
        public string ReceivedByName => D.ReceivedByName;
        public DateTime ReceivedTime => D.ReceivedTime;
        public DateTime SentOn => D.SentOn;
        public bool UnRead { get => D.UnRead; set => D.UnRead = value; }
        public string Categories { get => D.Categories; set => D.Categories = value; }
        public string To { get => MailData.Addresses(D.Message.To); set => MailData.SetAddresses(D.Message.To, value); }
        public string CC { get => MailData.Addresses(D.Message.Cc); set => MailData.SetAddresses(D.Message.Cc, value); }
        public string BCC { get => MailData.Addresses(D.Message.Bcc); set => MailData.SetAddresses(D.Message.Bcc, value); }
        public RDORecipients Recipients => new RDORecipients(D);
        /// <summary>Fields[PropTag]: the property tags MailData answers.</summary>
        public RDOMailFields Fields => new RDOMailFields(D);
        public RDOAttachments Attachments => new RDOAttachments(_s, D);
        public RDOAccount Account { get; set; }
        public long Size => D.Size;
        public void Save() => D.Save();
        public void SaveAs(string Path, object Type = null) => D.SaveAs(Path, Type);
        public void Send() => D.Send(Account?.Mailbox);
        /// <summary>
        /// DeleteFlags is ignored here. In Redemption it chooses between soft delete, moving to
        /// Deleted Items and hard delete.
        /// </summary>
        public void Delete(object DeleteFlags = null) => D.Delete(false);
        public RDOMail Reply() => new RDOMail(_s, D.Reply());
        public RDOMail Forward() => new RDOMail(_s, D.Reply(true));
        public RDOMail Move(RDOFolder DestFolder) => Wrap(_s, D.MoveTo(DestFolder.Dir));
        public RDOMail CopyTo(object DestFolder) => Wrap(_s, D.CopyTo(((RDOFolder)DestFolder).Dir));
        public void MarkRead(bool SuppressReceipt) => D.MarkRead(SuppressReceipt);
        public void MarkAsTask(rdoMarkInterval MarkInterval) => D.MarkAsTask((int)MarkInterval);
    }

    public class RDOMailFields
    {
        readonly MailData _d;
        internal RDOMailFields(MailData d) { _d = d; }
        public dynamic this[object PropTag] => _d.GetProperty(Convert.ToString(PropTag));
    }

    /// <summary>An S/MIME message (encrypted or signed). Signed content comes back; encryption needs a key the stand-in has not.</summary>
    public class RDOEncryptedMessage : RDOMail
    {
        internal RDOEncryptedMessage(RDOSession s, MailData d) : base(s, d) { }
        public RDOMail GetDecryptedMessage() => new RDOMail(Session, D.Decrypted());
    }

    public class RDOAttachments : IEnumerable
    {
        readonly RDOSession _s;
        readonly MailData _d;
        readonly List<AttachmentData> _list;
        internal RDOAttachments(RDOSession s, MailData d) { _s = s; _d = d; _list = d.AttachmentEntities().Select(e => new AttachmentData(d, e)).ToList(); }
        public int Count => _list.Count;
        public RDOAttachment this[object Index] => new RDOAttachment(_s, _list[Convert.ToInt32(Index) - 1]);
        /// <summary>
        /// Type and Position are ignored here. Source is always taken as a file path, and the new
        /// attachment is the last one after the add.
        /// </summary>
        public RDOAttachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            _d.AddAttachment(Convert.ToString(Source), DisplayName as string);
            return new RDOAttachment(_s, new AttachmentData(_d, _d.AttachmentEntities().Last()));
        }
        public IEnumerator GetEnumerator() => _list.Select(a => new RDOAttachment(_s, a)).GetEnumerator();
    }

    public class RDOAttachment
    {
        readonly RDOSession _s;
        readonly AttachmentData _a;
        internal RDOAttachment(RDOSession s, AttachmentData a) { _s = s; _a = a; }
        public string FileName => _a.FileName;
        /// <summary>
        /// DisplayName repeats FileName in this stub. Redemption keeps a display name of its own.
        /// </summary>
        public string DisplayName => _a.FileName;
        public rdoAttachmentType Type => _a.IsEmbedded ? rdoAttachmentType.olEmbeddedItem : rdoAttachmentType.olByValue;
        /// <summary>
        /// Size and FileSize are both the raw data length here. Redemption's Size also counts the
        /// attachment's MAPI properties.
        /// </summary>
        public int Size => _a.Data.Length;
        public int FileSize => _a.Data.Length;
        public bool Hidden => _a.Hidden;
        public string AsText => System.Text.Encoding.UTF8.GetString(_a.Data);
        public RDOMail EmbeddedMsg => _a.IsEmbedded ? RDOMail.Wrap(_s, _a.Embedded) : null;
        public void SaveAsFile(string Path) => _a.SaveAsFile(Path);
        public void Delete() => _a.Owner.RemoveAttachment(_a.Entity);
    }

    public class RDORecipients : IEnumerable
    {
        readonly MailData _d;
        internal RDORecipients(MailData d) { _d = d; }
        public int Count => _d.AllRecipients.Count;
        public RDORecipient this[object Index] => new RDORecipient(_d.AllRecipients[Convert.ToInt32(Index) - 1]);
        public IEnumerator GetEnumerator() => _d.AllRecipients.Select(m => new RDORecipient(m)).GetEnumerator();
    }

    public class RDORecipient
    {
        readonly MimeKit.MailboxAddress _m;
        internal RDORecipient(MimeKit.MailboxAddress m) { _m = m; }
        public string Name => string.IsNullOrEmpty(_m.Name) ? _m.Address : _m.Name;
        public string Address => _m.Address;
        public string SMTPAddress => _m.Address;
        public RDOAddressEntry AddressEntry => new RDOAddressEntry(_m);
    }

    public class RDOAddressEntry
    {
        readonly MimeKit.MailboxAddress _m;
        internal RDOAddressEntry(MimeKit.MailboxAddress m) { _m = m; }
        public string Name => string.IsNullOrEmpty(_m.Name) ? _m.Address : _m.Name;
        public string Address => _m.Address;
        public string SMTPAddress => _m.Address;
        /// <summary>
        /// This stub always gives SMTP. Redemption gives EX for Exchange entries.
        /// </summary>
        public string Type => "SMTP";
    }

    public class RDOAccounts : IEnumerable
    {
        public int Count => MailStore.Accounts.Count;
        public RDOAccount this[object Index] => new RDOAccount(MailStore.Accounts[Convert.ToInt32(Index) - 1]);
        /// <summary>
        /// Only the mail category lists the accounts here. Store and address book categories give
        /// an empty list.
        /// </summary>
        public RDOAccountOrderList GetOrder(rdoAccountCategory Category) => new RDOAccountOrderList(Category == rdoAccountCategory.acMail ? MailStore.Accounts : new List<MimeKit.MailboxAddress>());
        public IEnumerator GetEnumerator() => MailStore.Accounts.Select(a => new RDOAccount(a)).GetEnumerator();
    }

    public class RDOAccountOrderList : IEnumerable
    {
        readonly List<MimeKit.MailboxAddress> _list;
        internal RDOAccountOrderList(List<MimeKit.MailboxAddress> list) { _list = list; }
        public int Count => _list.Count;
        public RDOAccount this[int Index] => new RDOAccount(_list[Index - 1]);
        public IEnumerator GetEnumerator() => _list.Select(a => new RDOAccount(a)).GetEnumerator();
    }

    public class RDOAccount
    {
        internal readonly MimeKit.MailboxAddress Mailbox;
        internal RDOAccount(MimeKit.MailboxAddress m) { Mailbox = m; }
        public string Name => string.IsNullOrEmpty(Mailbox.Name) ? Mailbox.Address : Mailbox.Name;
        public RDOAddressEntry CurrentUser => new RDOAddressEntry(Mailbox);
    }

    /// <summary>MAPITable: Item is a folder's RDOItems; ExecSQL runs "SELECT cols [as alias] from Folder [where ...]".</summary>
    public class MAPITable
    {
        public object Item { get; set; }

        static readonly Regex Sql = new Regex(@"^\s*select\s+(?<cols>.+?)\s+from\s+\S+\s*(where\s+(?<where>.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public dynamic ExecSQL(string SQLCommand)
        {
            var items = Item as RDOItems ?? (Item as RDOFolder)?.Items ?? throw new COMException("MAPITable.Item is not set.");
            var m = Sql.Match(SQLCommand);
            if (!m.Success) throw new COMException("Cannot parse SQL: " + SQLCommand);
            var cols = m.Groups["cols"].Value.Split(',').Select(c =>
            {
                var am = Regex.Match(c.Trim(), @"^(?<e>.+?)(\s+as\s+(?<a>\w+))?$", RegexOptions.IgnoreCase);
                var e = am.Groups["e"].Value.Trim().Trim('"');
                return Tuple.Create(am.Groups["a"].Success ? am.Groups["a"].Value : e, e);
            }).ToList();
            var where = m.Groups["where"].Success ? Filter.Parse(m.Groups["where"].Value) : (i => true);
            var rows = items.Paths.Where(File.Exists).Select(ItemInfo.Get).Where(where)
                .Select(info => cols.ToDictionary(c => c.Item1, c => info.Property(c.Item2), StringComparer.OrdinalIgnoreCase)).ToList();
            return new MAPITableRecordset(rows);
        }
    }

    /// <summary>The ADO-like record set ExecSQL answers (EOF, MoveNext, Fields[name].Value).</summary>
    public class MAPITableRecordset
    {
        readonly List<Dictionary<string, object>> _rows;
        int _pos;
        internal MAPITableRecordset(List<Dictionary<string, object>> rows) { _rows = rows; }
        public bool EOF => _pos >= _rows.Count;
        public int RecordCount => _rows.Count;
        public void MoveNext() => _pos++;
        public MAPITableFields Fields => new MAPITableFields(EOF ? null : _rows[_pos]);
    }

    public class MAPITableFields
    {
        readonly Dictionary<string, object> _row;
        internal MAPITableFields(Dictionary<string, object> row) { _row = row; }
        public MAPITableField this[string Name]
        {
            get
            {
                if (_row == null) throw new COMException("Either BOF or EOF is True.");
                if (!_row.TryGetValue(Name, out var v)) throw new COMException("Item cannot be found in the collection: " + Name);
                return new MAPITableField(v);
            }
        }
    }

    public class MAPITableField
    {
        internal MAPITableField(object v) { Value = v; }
        public object Value { get; }
    }
}
