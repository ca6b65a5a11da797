// Stand-in for: the MAPI message store behind Outlook and Redemption (shared core).
// One mailbox on disk: store root = $OUTLOOK_STUB_STORE (default ~/OutlookStore), display name
// $OUTLOOK_STUB_STORE_NAME (default "Mailbox"); each folder a directory, each mail a .eml file
// (MimeKit) whose file name (without ".eml") is its EntryID; state MIME lacks sits in <name>.state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MimeKit;
using MimeKit.Utils;

namespace OutlookStub
{
    /// <summary>The logon handle passed around as MAPIOBJECT.</summary>
    internal sealed class MapiLogon
    {
        public readonly string Root = MailStore.Root;
    }

    internal static class MailStore
    {
        public static string Root
        {
            get
            {
                var r = Environment.GetEnvironmentVariable("OUTLOOK_STUB_STORE");
                if (string.IsNullOrWhiteSpace(r))
                    r = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OutlookStore");
                r = Path.GetFullPath(r);
                Directory.CreateDirectory(r);
                return r;
            }
        }

        public static string Name
        {
            get
            {
                var n = Environment.GetEnvironmentVariable("OUTLOOK_STUB_STORE_NAME");
                return string.IsNullOrWhiteSpace(n) ? "Mailbox" : n.Trim();
            }
        }

        public static string StoreId => "0000000038A1BB1005E5101AA1BB08002B2A56C2" + BitConverter.ToString(Encoding.UTF8.GetBytes(Name)).Replace("-", "");

        // Outlook's OlDefaultFolders / rdoDefaultFolders numbers and the folder names they get.
        static readonly Dictionary<int, string> DefaultFolders = new Dictionary<int, string>
        {
            { 3, "Deleted Items" }, { 4, "Outbox" }, { 5, "Sent Items" }, { 6, "Inbox" }, { 16, "Drafts" }, { 23, "Junk E-mail" }
        };

        public static string DefaultFolder(int id)
        {
            // Only six default folder numbers are known here, and any other number throws a
            // COMException. Calendar, contacts and tasks are examples of such numbers. Outlook
            // instead returns those folders of the store.
            if (!DefaultFolders.TryGetValue(id, out var name))
                throw new COMException("The default folder " + id + " does not exist in this store.");
            var dir = Path.Combine(Root, name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Accounts from $OUTLOOK_STUB_ACCOUNTS ("Name &lt;addr&gt;;addr2"), default user@localhost.</summary>
        public static List<MailboxAddress> Accounts
        {
            get
            {
                var list = new List<MailboxAddress>();
                var s = Environment.GetEnvironmentVariable("OUTLOOK_STUB_ACCOUNTS");
                if (!string.IsNullOrWhiteSpace(s))
                    foreach (var part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        if (MailboxAddress.TryParse(part.Trim(), out var mb)) list.Add(mb);
                if (list.Count == 0)
                    list.Add(new MailboxAddress(Environment.UserName, Environment.UserName + "@localhost"));
                return list;
            }
        }

        public static string[] SubDirs(string dir) =>
            Directory.Exists(dir)
                ? Directory.GetDirectories(dir).Where(d => !Path.GetFileName(d).StartsWith(".")).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToArray()
                : new string[0];

        public static string[] MailFiles(string dir) =>
            Directory.Exists(dir) ? Directory.GetFiles(dir, "*.eml") : new string[0];

        public static bool IsRoot(string dir) => Path.GetFullPath(dir).TrimEnd('/') == Root.TrimEnd('/');

        public static string FolderName(string dir) => IsRoot(dir) ? Name : Path.GetFileName(dir.TrimEnd('/'));

        /// <summary>"\\Mailbox\Inbox\Sub" for a directory under the store root.</summary>
        public static string FolderPath(string dir)
        {
            var rel = IsRoot(dir) ? "" : Path.GetFullPath(dir).Substring(Root.TrimEnd('/').Length).Trim('/');
            return "\\\\" + Name + (rel.Length > 0 ? "\\" + rel.Replace('/', '\\') : "");
        }

        /// <summary>Resolves a folder path ("\\Mailbox\Inbox\Sub"; the store segment may be left out) to its directory.</summary>
        public static string DirFromFolderPath(string folderPath, bool create)
        {
            var parts = (folderPath ?? "").Trim().Trim('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Replace("%2F", "/").Replace("%5C", "\\")).ToList();
            if (parts.Count > 0 && string.Equals(parts[0], Name, StringComparison.OrdinalIgnoreCase)) parts.RemoveAt(0);
            var dir = Root;
            foreach (var part in parts)
            {
                var next = SubDirs(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase));
                if (next == null)
                {
                    if (!create) return null;
                    next = Path.Combine(dir, part);
                    Directory.CreateDirectory(next);
                }
                dir = next;
            }
            return dir;
        }

        public static string FindMail(string entryId)
        {
            if (string.IsNullOrWhiteSpace(entryId) || entryId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            return Directory.GetFiles(Root, entryId + ".eml", SearchOption.AllDirectories).FirstOrDefault();
        }

        public static string NewMailPath(string dir) => Path.Combine(dir, Guid.NewGuid().ToString("N").ToUpperInvariant() + ".eml");

        public static COMException NotFound(string what) => new COMException("The attempted operation failed. An object could not be found. (" + what + ")", unchecked((int)0x8004010F));
    }

    /// <summary>Side file &lt;name&gt;.state beside a stored mail: key=value lines (unread, categories, received, class, prop.*).</summary>
    internal sealed class MailState
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string PathFor(string emlPath) => Path.ChangeExtension(emlPath, ".state");

        public static MailState Load(string emlPath)
        {
            var s = new MailState();
            var p = emlPath == null ? null : PathFor(emlPath);
            if (p != null && File.Exists(p))
                foreach (var line in File.ReadAllLines(p))
                {
                    var i = line.IndexOf('=');
                    if (i > 0) s.Values[line.Substring(0, i)] = line.Substring(i + 1).Replace("\\n", "\n").Replace("\\\\", "\\");
                }
            return s;
        }

        public void Save(string emlPath)
        {
            if (emlPath == null) return;
            File.WriteAllLines(PathFor(emlPath), Values.Select(kv => kv.Key + "=" + (kv.Value ?? "").Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n")));
        }

        public string Get(string key) => Values.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>Header-only facts of a stored mail, enough for tables and restrictions.</summary>
    internal sealed class ItemInfo
    {
        public string Path, EntryId, MessageId, MessageClass, Subject;
        public DateTime ReceivedTime, SentOn;
        public bool UnRead;

        static readonly Dictionary<string, Tuple<DateTime, ItemInfo>> Cache = new Dictionary<string, Tuple<DateTime, ItemInfo>>();

        public static ItemInfo Get(string path)
        {
            var stamp = File.GetLastWriteTimeUtc(path);
            var statePath = MailState.PathFor(path);
            if (File.Exists(statePath) && File.GetLastWriteTimeUtc(statePath) > stamp) stamp = File.GetLastWriteTimeUtc(statePath);
            lock (Cache)
                if (Cache.TryGetValue(path, out var c) && c.Item1 == stamp) return c.Item2;
            HeaderList headers;
            using (var fs = File.OpenRead(path)) headers = HeaderList.Load(fs);
            var state = MailState.Load(path);
            var info = new ItemInfo
            {
                Path = path,
                EntryId = System.IO.Path.GetFileNameWithoutExtension(path),
                MessageId = headers[HeaderId.MessageId]?.Trim() ?? "",
                Subject = headers[HeaderId.Subject] ?? "",
                MessageClass = state.Get("class") ?? MailData.ClassFromContentType(headers[HeaderId.ContentType]),
                SentOn = ParseDate(headers[HeaderId.Date]) ?? File.GetLastWriteTime(path),
                UnRead = state.Get("unread") != "false"
            };
            info.ReceivedTime = MailData.ReceivedFrom(state, headers, info.SentOn);
            lock (Cache) Cache[path] = Tuple.Create(stamp, info);
            return info;
        }

        public static DateTime? ParseDate(string rfc)
        {
            if (rfc != null && DateUtils.TryParse(rfc, out DateTimeOffset d)) return d.LocalDateTime;
            return null;
        }

        /// <summary>A column or filter property by the names and tags the code uses.</summary>
        public object Property(string name)
        {
            var n = name.Trim().Trim('[', ']', '"').ToLowerInvariant();
            if (n.StartsWith("http://schemas.microsoft.com/mapi/proptag/")) n = n.Substring(42);
            switch (n)
            {
                case "receivedtime": case "0x0e060040": case "urn:schemas:httpmail:datereceived": return ReceivedTime;
                case "senton": case "0x00390040": case "urn:schemas:httpmail:date": return SentOn;
                case "entryid": case "0x0fff0102": case "0x66700102": return EntryId;
                case "messageid": case "0x1035001f": case "0x1035001e": return MessageId;
                case "messageclass": case "0x001a001e": case "0x001a001f": return MessageClass;
                case "subject": case "0x0037001e": case "0x0037001f": return Subject;
                case "unread": return UnRead;
                default: throw new COMException("The property \"" + name + "\" is unknown or cannot be found.");
            }
        }
    }

    /// <summary>
    /// The filter strings the product builds: "@SQL=" DASL or Jet terms joined by or/and, each
    /// "[Prop] op 'value'" or "\"proptag\" op 'value'" with op one of = &lt;&gt; &lt; &gt; &lt;= &gt;= Like.
    /// </summary>
    internal static class Filter
    {
        /// <summary>
        /// Unlike Outlook's Restrict and Find, this parser knows no parentheses or Not. Terms are
        /// split on whitespace tokens, and And binds tighter than Or, so "a and b or c" is
        /// evaluated as (a and b) or c. Every value must also sit in single quotes, so a bare
        /// number or boolean literal fails with a COMException.
        /// </summary>
        public static Func<ItemInfo, bool> Parse(string filter)
        {
            var f = (filter ?? "").Trim();
            if (f.StartsWith("@SQL=", StringComparison.OrdinalIgnoreCase)) f = f.Substring(5);
            if (f.Length == 0) return i => true;
            var orGroups = new List<List<Func<ItemInfo, bool>>> { new List<Func<ItemInfo, bool>>() };
            var term = new StringBuilder();
            var tokens = Tokens(f);
            foreach (var tok in tokens)
            {
                var low = tok.ToLowerInvariant();
                if (low == "or" || low == "and")
                {
                    orGroups.Last().Add(Term(term.ToString()));
                    term.Clear();
                    if (low == "or") orGroups.Add(new List<Func<ItemInfo, bool>>());
                }
                else term.Append(term.Length > 0 ? " " : "").Append(tok);
            }
            orGroups.Last().Add(Term(term.ToString()));
            return i => orGroups.Any(g => g.All(t => t(i)));
        }

        static IEnumerable<string> Tokens(string s)
        {
            var sb = new StringBuilder();
            char quote = '\0';
            foreach (var ch in s)
            {
                if (quote != '\0') { sb.Append(ch); if (ch == quote) quote = '\0'; continue; }
                if (ch == '\'' || ch == '"') { quote = ch; sb.Append(ch); continue; }
                if (ch == '[') { quote = ']'; sb.Append(ch); continue; }
                if (char.IsWhiteSpace(ch)) { if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); } continue; }
                sb.Append(ch);
            }
            if (sb.Length > 0) yield return sb.ToString();
        }

        static readonly System.Text.RegularExpressions.Regex TermRx = new System.Text.RegularExpressions.Regex(
            @"^\s*(?<p>\[[^\]]+\]|""[^""]+""|[\w:/.]+)\s*(?<op>>=|<=|<>|=|<|>|like)\s*'(?<v>[^']*)'\s*$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        static Func<ItemInfo, bool> Term(string term)
        {
            var m = TermRx.Match(term);
            if (!m.Success) throw new COMException("Cannot parse condition. Error at \"" + term + "\".");
            string prop = m.Groups["p"].Value, op = m.Groups["op"].Value.ToLowerInvariant(), val = m.Groups["v"].Value;
            DateTime? date = null;
            return item =>
            {
                var v = item.Property(prop);
                if (v is DateTime dt)
                {
                    if (date == null) date = ParseLiteralDate(val);
                    var c = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0).CompareTo(date.Value);
                    return Compare(op, c);
                }
                var s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
                if (op == "like")
                    return System.Text.RegularExpressions.Regex.IsMatch(s, "^" + System.Text.RegularExpressions.Regex.Escape(val).Replace("%", ".*").Replace("_", ".") + "$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                return Compare(op, string.Compare(s, val, StringComparison.OrdinalIgnoreCase));
            };
        }

        static bool Compare(string op, int c)
        {
            switch (op)
            {
                case "=": return c == 0;
                case "<>": return c != 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                case ">=": return c >= 0;
                default: return false;
            }
        }

        /// <summary>Dates as the code writes them: "yyyy-MM-dd HH:mm:ss", the watcher's "yyyy-MM-dd H:mm" (tables), or the culture's "g".</summary>
        static DateTime ParseLiteralDate(string s)
        {
            var formats = new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd H:mm", "yyyy-MM-dd" };
            if (DateTime.TryParseExact(s.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return d;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            throw new COMException("Cannot parse condition. Error at \"" + s + "\".");
        }

        /// <summary>Sort by "[ReceivedTime]"/"ReceivedTime" (or another column), optionally descending.</summary>
        public static List<string> Sort(List<string> paths, string property, bool descending)
        {
            var sorted = paths.OrderBy(p => ItemInfo.Get(p).Property(property) as IComparable).ToList();
            if (descending) sorted.Reverse();
            return sorted;
        }
    }
}
