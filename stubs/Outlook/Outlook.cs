// Stand-in for: Microsoft.Office.Interop.Outlook (the Outlook host's object model), backed by the
// on-disk mailbox of OutlookStub.MailStore. Only the members the product calls. Collections are 1-based;
// members that return VARIANT in the interop return dynamic, as with embedded interop types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using OutlookStub;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlAttachmentType { olByValue = 1, olByReference = 4, olEmbeddeditem = 5, olOLE = 6 }
    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatPlain = 1, olFormatHTML = 2, olFormatRichText = 3 }
    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
    public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }
    public enum OlItemType { olMailItem = 0 }
    public enum OlSaveAsType { olTXT = 0, olRTF = 1, olTemplate = 2, olMSG = 3, olDoc = 4, olHTML = 5, olVCard = 6, olVCal = 7, olICal = 8, olMSGUnicode = 9, olMHTML = 10 }
    public enum OlMarkInterval { olMarkToday = 0, olMarkTomorrow = 1, olMarkThisWeek = 2, olMarkNextWeek = 3, olMarkNoDate = 4, olMarkComplete = 5 }
    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderDrafts = 16, olFolderJunk = 23 }

    /// <summary>The Outlook application; <c>new Application()</c> opens the on-disk mailbox.</summary>
    public class Application
    {
        readonly NameSpace _ns;
        public Application() { _ns = new NameSpace(this); }
        public NameSpace Session => _ns;
        public object Parent => null;
        public NameSpace GetNamespace(string Type) => _ns;
        public dynamic CreateItem(OlItemType ItemType) => new MailItem(MailData.Draft(null));
        /// <summary>Opens an .msg (MsgReader) or .eml (MimeKit) as a new unsaved item.</summary>
        public dynamic CreateItemFromTemplate(string TemplatePath, object InFolder = null)
        {
            var d = MailData.FromFile(TemplatePath);
            d.Detached = false;
            d.SourceFile = null;
            d.DraftDir = InFolder is MAPIFolder f ? f.Dir : MailStore.DefaultFolder(16);
            return new MailItem(d);
        }
    }

    public class NameSpace
    {
        readonly Application _app;
        readonly MapiLogon _logon = new MapiLogon();
        internal NameSpace(Application app) { _app = app; }
        public NameSpace Session => this;
        public object Parent => _app;
        public object MAPIOBJECT => _logon;
        public Folders Folders => new Folders(null);
        public Stores Stores => new Stores();
        public Accounts Accounts => new Accounts();
        public Recipient CurrentUser => new Recipient(MailStore.Accounts[0]);
        /// <summary>
        /// Does nothing in this stub, whereas Outlook starts a send and receive for the profile's
        /// accounts.
        /// </summary>
        public void SendAndReceive(bool showProgressDialog) { }
        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) => new Folder(MailStore.DefaultFolder((int)FolderType));
        public dynamic GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            var path = MailStore.FindMail(EntryIDItem);
            if (path == null) throw MailStore.NotFound("EntryID " + EntryIDItem);
            return new MailItem(new MailData(path));
        }
    }

    public class MAPIFolder
    {
        internal readonly string Dir;
        internal MAPIFolder(string dir) { Dir = dir; }
        public string Name => MailStore.FolderName(Dir);
        public string FolderPath => MailStore.FolderPath(Dir);
        /// <summary>
        /// The entry ID here is the folder's path, whereas Outlook gives a folder an opaque
        /// hexadecimal entry ID that is unrelated to its path.
        /// </summary>
        public string EntryID => MailStore.FolderPath(Dir);
        public string StoreID => MailStore.StoreId;
        public Folders Folders => new Folders(Dir);
        public Items Items => new Items(Dir, Filter.Sort(MailStore.MailFiles(Dir).ToList(), "ReceivedTime", false));
        /// <summary>The parent folder; the store's root folder answers the NameSpace.</summary>
        public dynamic Parent => MailStore.IsRoot(Dir) ? (object)new Application().Session : new Folder(Path.GetDirectoryName(Dir));
        public Table GetTable(object Filter = null, object TableContents = null)
        {
            var t = new Table(MailStore.MailFiles(Dir).ToList());
            return Filter is string s && s.Trim().Length > 0 ? t.Restrict(s) : t;
        }
    }

    public class Folder : MAPIFolder
    {
        internal Folder(string dir) : base(dir) { }
    }

    public class Folders : IEnumerable
    {
        readonly string _dir; // null: the session's top level (the store root)
        internal Folders(string dir) { _dir = dir; }
        string[] Dirs => _dir == null ? new[] { MailStore.Root } : MailStore.SubDirs(_dir);
        public int Count => Dirs.Length;
        public MAPIFolder this[object Index]
        {
            get
            {
                var dirs = Dirs;
                if (Index is string name)
                {
                    var d = dirs.FirstOrDefault(x => string.Equals(MailStore.FolderName(x), name, StringComparison.OrdinalIgnoreCase));
                    if (d == null) throw MailStore.NotFound("folder " + name);
                    return new Folder(d);
                }
                var i = Convert.ToInt32(Index);
                if (i < 1 || i > dirs.Length) throw new IndexOutOfRangeException("Array index out of bounds.");
                return new Folder(dirs[i - 1]);
            }
        }
        public MAPIFolder Add(string Name, object Type = null)
        {
            if (_dir == null) throw new COMException("Cannot create a store.");
            var d = Path.Combine(_dir, Name);
            if (Directory.Exists(d)) throw new COMException("Cannot create the folder. A folder with this name already exists.");
            Directory.CreateDirectory(d);
            return new Folder(d);
        }
        public IEnumerator GetEnumerator() => Dirs.Select(d => (object)new Folder(d)).GetEnumerator();
    }

    public interface _Items : IEnumerable
    {
        int Count { get; }
        dynamic this[object Index] { get; }
        Items Restrict(string Filter);
        void Sort(string Property, object Descending = null);
    }

    public class Items : _Items
    {
        readonly string _dir;
        List<string> _paths;
        internal Items(string dir, List<string> paths) { _dir = dir; _paths = paths; }
        public int Count => _paths.Count;
        public dynamic this[object Index]
        {
            get
            {
                var i = Convert.ToInt32(Index);
                if (i < 1 || i > _paths.Count) throw new IndexOutOfRangeException("Array index out of bounds.");
                return new MailItem(new MailData(_paths[i - 1]));
            }
        }
        public Items Restrict(string Filter)
        {
            var f = OutlookStub.Filter.Parse(Filter);
            return new Items(_dir, _paths.Where(p => File.Exists(p) && f(ItemInfo.Get(p))).ToList());
        }
        public void Sort(string Property, object Descending = null) => _paths = OutlookStub.Filter.Sort(_paths, Property, Descending is bool b && b);
        public dynamic Add(object Type = null) => new MailItem(MailData.Draft(_dir));
        public IEnumerator GetEnumerator() => _paths.Where(File.Exists).Select(p => (object)new MailItem(new MailData(p))).ToList().GetEnumerator();
    }

    public class Table
    {
        readonly List<string> _paths;
        int _pos;
        internal Table(List<string> paths) { _paths = paths; }
        public Columns Columns { get; } = new Columns();
        public bool EndOfTable => _pos >= _paths.Count;
        /// <summary>Filters as the watcher writes them; its dates are "yyyy-MM-dd H:mm".</summary>
        public Table Restrict(string Filter)
        {
            var f = OutlookStub.Filter.Parse(Filter);
            return new Table(_paths.Where(p => f(ItemInfo.Get(p))).ToList());
        }
        public Row GetNextRow()
        {
            if (EndOfTable) return null;
            return new Row(ItemInfo.Get(_paths[_pos++]), Columns.Names.ToList());
        }
    }

    public class Columns
    {
        internal readonly List<string> Names = new List<string> { "EntryID", "Subject", "CreationTime", "LastModificationTime", "MessageClass" };
        public void RemoveAll() => Names.Clear();
        public void Add(string Name) => Names.Add(Name);
    }

    public class Row
    {
        readonly ItemInfo _info;
        readonly List<string> _cols;
        internal Row(ItemInfo info, List<string> cols) { _info = info; _cols = cols; }
        /// <summary>By column name or 1-based position; binary columns answer byte[].</summary>
        public object this[object Index]
        {
            get
            {
                var name = Index is string s ? s : _cols[Convert.ToInt32(Index) - 1];
                var v = _info.Property(name);
                return name.EndsWith("0102") && v is string id ? System.Text.Encoding.UTF8.GetBytes(id) : v;
            }
        }
        public string BinaryToString(object Index)
        {
            var name = Index is string s ? s : _cols[Convert.ToInt32(Index) - 1];
            return Convert.ToString(_info.Property(name));
        }
    }

    public class Stores : IEnumerable
    {
        /// <summary>
        /// This stub always has exactly one store, whereas Outlook counts every store that is open
        /// in the profile.
        /// </summary>
        public int Count => 1;
        public Store this[object Index]
        {
            get
            {
                if (Index is string s ? !string.Equals(s, MailStore.Name, StringComparison.OrdinalIgnoreCase) : Convert.ToInt32(Index) != 1)
                    throw MailStore.NotFound("store " + Index);
                return new Store();
            }
        }
        public IEnumerator GetEnumerator() => new[] { new Store() }.GetEnumerator();
    }

    public class Store
    {
        public string DisplayName => MailStore.Name;
        public string StoreID => MailStore.StoreId;
        public MAPIFolder GetRootFolder() => new Folder(MailStore.Root);
    }

    public class MailItem
    {
        internal readonly MailData D;
        internal MailItem(MailData d) { D = d; }
        public string EntryID => D.EntryID;
        public string MessageClass => D.MessageClass;
        public dynamic Parent => D.FolderDir == null ? null : new Folder(D.FolderDir);
        public string Subject { get => D.Message.Subject ?? ""; set => D.Message.Subject = value; }
        public string Body { get => D.Body; set => D.Body = value; }
        public string HTMLBody { get => D.HTMLBody; set => D.HTMLBody = value; }
        public string RTFBody { get => D.RTFBody; set => D.RTFBody = value; }
        public OlBodyFormat BodyFormat { get => (OlBodyFormat)D.BodyFormat; set => D.BodyFormat = (int)value; }
        public OlImportance Importance { get => (OlImportance)D.Importance; set => D.Importance = (int)value; }
        public string SenderName => D.SenderName;
        public string SenderEmailAddress => D.SenderAddress;
        /// <summary>
        /// Always "SMTP" in this stub, whereas Outlook gives "EX" for Exchange senders.
        /// </summary>
        public string SenderEmailType => "SMTP";
        public AddressEntry Sender => D.SenderMailbox == null ? null : new AddressEntry(D.SenderMailbox);
        public string ReceivedByName => D.ReceivedByName;
        public DateTime ReceivedTime => D.ReceivedTime;
        public DateTime SentOn => D.SentOn;
        public bool UnRead { get => D.UnRead; set => D.UnRead = value; }
        public string Categories { get => D.Categories; set => D.Categories = value; }
        public string To { get => MailData.Addresses(D.Message.To); set => MailData.SetAddresses(D.Message.To, value); }
        public string CC { get => MailData.Addresses(D.Message.Cc); set => MailData.SetAddresses(D.Message.Cc, value); }
        public string BCC { get => MailData.Addresses(D.Message.Bcc); set => MailData.SetAddresses(D.Message.Bcc, value); }
        public Recipients Recipients => new Recipients(D);
        public Attachments Attachments => new Attachments(D);
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(D.GetProperty, D.SetProperty);
        public Account SendUsingAccount { get; set; }
        public long Size => D.Size;
        public void Save() => D.Save();
        public void SaveAs(string Path, object Type = null) => D.SaveAs(Path, Type);
        public void Send() => D.Send(SendUsingAccount?.Mailbox);
        public void Delete() => D.Delete(true);
        /// <summary>
        /// With olPromptForSave this stub neither prompts nor saves, whereas Outlook asks the user
        /// whether to save.
        /// </summary>
        public void Close(OlInspectorClose SaveMode) { if (SaveMode == OlInspectorClose.olSave) D.Save(); }
        public MailItem Reply() => new MailItem(D.Reply());
        public MailItem Forward() => new MailItem(D.Reply(true));
        public dynamic Move(MAPIFolder DestFldr) => new MailItem(D.MoveTo(DestFldr.Dir));
        public dynamic Copy() => new MailItem(D.CopyTo(D.FolderDir ?? MailStore.DefaultFolder(16)));
        public void MarkAsTask(OlMarkInterval MarkInterval) => D.MarkAsTask((int)MarkInterval);
    }

    public class Attachments : IEnumerable
    {
        readonly MailData _d;
        readonly List<AttachmentData> _list;
        internal Attachments(MailData d) { _d = d; _list = d.AttachmentEntities().Select(e => new AttachmentData(d, e)).ToList(); }
        public int Count => _list.Count;
        public Attachment this[object Index] => new Attachment(_list[Convert.ToInt32(Index) - 1]);
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            _d.AddAttachment(Convert.ToString(Source), DisplayName as string);
            return new Attachment(new AttachmentData(_d, _d.AttachmentEntities().Last()));
        }
        public IEnumerator GetEnumerator() => _list.Select(a => new Attachment(a)).GetEnumerator();
    }

    public class Attachment
    {
        readonly AttachmentData _a;
        internal Attachment(AttachmentData a) { _a = a; }
        public string FileName => _a.FileName;
        /// <summary>
        /// The display name is always the file name here, whereas Outlook keeps a separate display
        /// name for an attachment.
        /// </summary>
        public string DisplayName => _a.FileName;
        /// <summary>
        /// Only olByValue or olEmbeddeditem here; Outlook can also report olByReference and olOLE.
        /// </summary>
        public OlAttachmentType Type => _a.IsEmbedded ? OlAttachmentType.olEmbeddeditem : OlAttachmentType.olByValue;
        public int Size => _a.Data.Length;
        /// <summary>
        /// Setting any property throws in this stub, whereas Outlook's attachment property accessor
        /// accepts SetProperty.
        /// </summary>
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(_a.GetProperty, (n, v) => throw new COMException("The property is read-only here."));
        public void SaveAsFile(string Path) => _a.SaveAsFile(Path);
        public void Delete() => _a.Owner.RemoveAttachment(_a.Entity);
    }

    public class PropertyAccessor
    {
        readonly Func<string, object> _get;
        readonly Action<string, object> _set;
        internal PropertyAccessor(Func<string, object> get, Action<string, object> set) { _get = get; _set = set; }
        public dynamic GetProperty(string SchemaName) => _get(SchemaName);
        public void SetProperty(string SchemaName, object Value) => _set(SchemaName, Value);
    }

    public class Recipients : IEnumerable
    {
        readonly MailData _d;
        internal Recipients(MailData d) { _d = d; }
        public int Count => _d.AllRecipients.Count;
        public Recipient this[object Index] => new Recipient(_d.AllRecipients[Convert.ToInt32(Index) - 1]);
        public Recipient Add(string Name)
        {
            MailData.SetAddresses(_d.Message.To, MailData.Addresses(_d.Message.To) + ";" + Name);
            return new Recipient(_d.Message.To.Mailboxes.Last());
        }
        public IEnumerator GetEnumerator() => _d.AllRecipients.Select(m => new Recipient(m)).GetEnumerator();
    }

    public class Recipient
    {
        readonly MimeKit.MailboxAddress _m;
        internal Recipient(MimeKit.MailboxAddress m) { _m = m; }
        public string Name => string.IsNullOrEmpty(_m.Name) ? _m.Address : _m.Name;
        public string Address => _m.Address;
        public AddressEntry AddressEntry => new AddressEntry(_m);
    }

    public class AddressEntry
    {
        readonly MimeKit.MailboxAddress _m;
        internal AddressEntry(MimeKit.MailboxAddress m) { _m = m; }
        public string Name => string.IsNullOrEmpty(_m.Name) ? _m.Address : _m.Name;
        public string Address => _m.Address;
        public string Type => "SMTP";
        /// <summary>Answers PR_SMTP_ADDRESS (0x39FE).</summary>
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(n => MailData.Tag(n).StartsWith("0x39fe001") ? (object)_m.Address : throw new COMException("The property \"" + n + "\" is unknown or cannot be found.", unchecked((int)0x8004010F)), (n, v) => throw new COMException("The property is read-only here."));
    }

    public class Accounts : IEnumerable
    {
        public int Count => MailStore.Accounts.Count;
        public Account this[object Index] => new Account(MailStore.Accounts[Convert.ToInt32(Index) - 1]);
        public IEnumerator GetEnumerator() => MailStore.Accounts.Select(a => new Account(a)).GetEnumerator();
    }

    public class Account
    {
        internal readonly MimeKit.MailboxAddress Mailbox;
        internal Account(MimeKit.MailboxAddress m) { Mailbox = m; }
        public string SmtpAddress => Mailbox.Address;
        public string DisplayName => string.IsNullOrEmpty(Mailbox.Name) ? Mailbox.Address : Mailbox.Name;
    }
}
