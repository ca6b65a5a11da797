// Stand-in for: a MAPI message as Outlook and Redemption see it (shared core): a MimeKit message
// stored as .eml in the mailbox, or loaded from an .msg (MsgReader) / .eml file, or a new draft.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Utils;
using MimeKit.Cryptography;

namespace OutlookStub
{
    internal sealed class MailData
    {
        /// <summary>The .eml in the store, or null for drafts and messages from outside files.</summary>
        public string FilePath;
        /// <summary>The .msg/.eml file a message was loaded from (GetMessageFromMsgFile, CreateItemFromTemplate).</summary>
        public string SourceFile;
        /// <summary>Where Save() puts a new item (Drafts, or the folder Items.Add was called on).</summary>
        public string DraftDir;
        public bool Detached; // embedded or decrypted: Save and Delete do not touch the store
        public MailState State;
        public string RtfOverride;
        MimeMessage _msg;

        public MailData(string path) { FilePath = path; State = MailState.Load(path); }
        public MailData(MimeMessage msg) { _msg = msg; State = new MailState(); }

        public MimeMessage Message
        {
            get
            {
                if (_msg == null && FilePath != null)
                {
                    if (!File.Exists(FilePath)) throw MailStore.NotFound(FilePath);
                    _msg = MimeMessage.Load(FilePath);
                }
                return _msg;
            }
        }

        /// <summary>
        /// The entry ID here is the .eml file's name, not the hex-encoded MAPI entry ID Outlook
        /// returns. It changes when Send writes the item to a new file.
        /// </summary>
        public string EntryID => FilePath != null ? Path.GetFileNameWithoutExtension(FilePath) : "";
        public string FolderDir => FilePath != null ? Path.GetDirectoryName(FilePath) : DraftDir;

        public static MailData Draft(string dir)
        {
            var m = new MimeMessage();
            var acc = MailStore.Accounts[0];
            m.From.Add(new MailboxAddress(acc.Name, acc.Address));
            m.Body = new TextPart("plain") { Text = "" };
            return new MailData(m) { DraftDir = dir ?? MailStore.DefaultFolder(16) };
        }

        /// <summary>Reads an .msg with MsgReader, anything else as MIME with MimeKit.</summary>
        public static MailData FromFile(string path)
        {
            MimeMessage m;
            if (IsMsgFile(path))
                using (var msg = new MsgReader.Outlook.Storage.Message(path, FileAccess.Read))
                    m = FromMsg(msg);
            else m = MimeMessage.Load(path);
            return new MailData(m) { SourceFile = path, Detached = true };
        }

        static bool IsMsgFile(string path)
        {
            var head = new byte[8];
            using (var fs = File.OpenRead(path)) fs.Read(head, 0, 8);
            return head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0; // OLE compound file
        }

        static MimeMessage FromMsg(MsgReader.Outlook.Storage.Message msg)
        {
            var m = new MimeMessage();
            if (msg.Sender != null && !string.IsNullOrEmpty(msg.Sender.Email))
                m.From.Add(new MailboxAddress(msg.Sender.DisplayName ?? "", msg.Sender.Email));
            foreach (var r in msg.Recipients)
            {
                var mb = new MailboxAddress(r.DisplayName ?? "", string.IsNullOrEmpty(r.Email) ? (r.DisplayName ?? "") : r.Email);
                if (r.Type == MsgReader.Outlook.RecipientType.Cc) m.Cc.Add(mb);
                else if (r.Type == MsgReader.Outlook.RecipientType.Bcc) m.Bcc.Add(mb);
                else m.To.Add(mb);
            }
            m.Subject = msg.Subject ?? "";
            if (msg.SentOn.HasValue) m.Date = msg.SentOn.Value;
            var id = msg.Headers?.MessageId;
            if (!string.IsNullOrEmpty(id)) m.MessageId = id.Trim('<', '>');
            var bb = new BodyBuilder { TextBody = msg.BodyText, HtmlBody = msg.BodyHtml };
            foreach (var a in msg.Attachments)
            {
                if (a is MsgReader.Outlook.Storage.Attachment att)
                {
                    var name = string.IsNullOrEmpty(att.FileName) ? "Untitled Attachment" : att.FileName;
                    var ent = att.IsInline && !string.IsNullOrEmpty(att.ContentId) ? bb.LinkedResources.Add(name, att.Data) : bb.Attachments.Add(name, att.Data);
                    if (!string.IsNullOrEmpty(att.ContentId)) ent.ContentId = att.ContentId.Trim('<', '>');
                }
                else if (a is MsgReader.Outlook.Storage.Message inner)
                {
                    var part = new MessagePart { Message = FromMsg(inner) };
                    part.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = (inner.FileName ?? inner.Subject ?? "Untitled") };
                    bb.Attachments.Add(part);
                }
            }
            m.Body = bb.ToMessageBody();
            if (msg.ReceivedOn.HasValue) m.Headers.Add("X-Stub-Received", DateUtils.FormatDate(msg.ReceivedOn.Value));
            return m;
        }

        // ---- facts -------------------------------------------------------------------------

        public static string ClassFromContentType(string contentType)
        {
            var ct = (contentType ?? "").ToLowerInvariant();
            if (ct.Contains("application/pkcs7-mime") || ct.Contains("application/x-pkcs7-mime") || ct.Contains("multipart/encrypted")) return "IPM.Note.SMIME";
            if (ct.Contains("multipart/signed")) return "IPM.Note.SMIME.MultipartSigned";
            return "IPM.Note";
        }

        public string MessageClass => State.Get("class") ?? ClassFromContentType(Message.Body?.ContentType?.ToString());
        public bool IsEncrypted => Message.Body is ApplicationPkcs7Mime || Message.Body is MultipartEncrypted;
        public bool IsSmime => MessageClass.StartsWith("IPM.Note.SMIME");

        public static DateTime ReceivedFrom(MailState state, HeaderList headers, DateTime fallback)
        {
            var s = state.Get("received");
            if (s != null && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)) return d.ToLocalTime();
            var stub = ItemInfo.ParseDate(headers["X-Stub-Received"]);
            if (stub.HasValue) return stub.Value;
            var rec = headers[HeaderId.Received];
            if (rec != null && rec.LastIndexOf(';') >= 0)
            {
                var r = ItemInfo.ParseDate(rec.Substring(rec.LastIndexOf(';') + 1));
                if (r.HasValue) return r.Value;
            }
            return ItemInfo.ParseDate(headers[HeaderId.Date]) ?? fallback;
        }

        public DateTime ReceivedTime => ReceivedFrom(State, Message.Headers, SentOn);
        public DateTime SentOn => Message.Date != DateTimeOffset.MinValue ? Message.Date.LocalDateTime : (FilePath != null ? File.GetLastWriteTime(FilePath) : DateTime.Now);

        public bool UnRead
        {
            get => State.Get("unread") != "false";
            set { State.Values["unread"] = value ? "true" : "false"; State.Save(FilePath); }
        }

        public string Categories
        {
            get => State.Get("categories") ?? "";
            // The change is written to the state file at once, while Outlook keeps a Categories
            // change in memory until Save.
            set { State.Values["categories"] = value ?? ""; State.Save(FilePath); }
        }

        public int Importance
        {
            get => Message.Importance == MessageImportance.High ? 2 : Message.Importance == MessageImportance.Low ? 0 : 1;
            set => Message.Importance = value >= 2 ? MessageImportance.High : value <= 0 ? MessageImportance.Low : MessageImportance.Normal;
        }

        public MailboxAddress SenderMailbox => Message.From.Mailboxes.FirstOrDefault() ?? Message.Sender;
        public string SenderName => SenderMailbox == null ? "" : (string.IsNullOrEmpty(SenderMailbox.Name) ? SenderMailbox.Address : SenderMailbox.Name);
        public string SenderAddress => SenderMailbox?.Address ?? "";

        public string ReceivedByName
        {
            get
            {
                var accounts = MailStore.Accounts;
                var own = Message.To.Mailboxes.Concat(Message.Cc.Mailboxes).FirstOrDefault(mb => accounts.Any(a => string.Equals(a.Address, mb.Address, StringComparison.OrdinalIgnoreCase)));
                var acc = own == null ? accounts[0] : accounts.First(a => string.Equals(a.Address, own.Address, StringComparison.OrdinalIgnoreCase));
                return string.IsNullOrEmpty(acc.Name) ? acc.Address : acc.Name;
            }
        }

        public List<MailboxAddress> AllRecipients => Message.To.Mailboxes.Concat(Message.Cc.Mailboxes).Concat(Message.Bcc.Mailboxes).ToList();

        public static string Addresses(InternetAddressList list) => string.Join("; ", list.Mailboxes.Select(mb => string.IsNullOrEmpty(mb.Name) ? mb.Address : mb.Name));

        public static void SetAddresses(InternetAddressList list, string value)
        {
            list.Clear();
            foreach (var part in (value ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                list.Add(MailboxAddress.TryParse(part.Trim(), out var mb) ? mb : new MailboxAddress(part.Trim(), part.Trim()));
        }

        public int InternetCodepage
        {
            get
            {
                if (int.TryParse(State.Get("codepage"), out var cp)) return cp;
                var tp = Message.BodyParts.OfType<TextPart>().FirstOrDefault(p => !p.IsAttachment);
                try { return tp?.ContentType.Charset != null ? Encoding.GetEncoding(tp.ContentType.Charset).CodePage : 65001; } catch { return 65001; }
            }
            set => State.Values["codepage"] = value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Property tags the code reads, answered from the MIME data; anything set before is answered from the state.</summary>
        public object GetProperty(string schemaName)
        {
            var tag = Tag(schemaName);
            var stored = State.Get("prop." + tag);
            if (stored != null) return DecodeProp(stored);
            // Outlook's PropertyAccessor answers any property the item has. Here only the tags
            // below are derived from the MIME data, and any other tag that was not set through
            // SetProperty throws the not-found error at the end.
            switch (tag)
            {
                case "0x6e010003": return IsEncrypted ? 1 : Message.Body is MultipartSigned ? 2 : 0; // PR_SECURITY_FLAGS
                case "0x007d001e": case "0x007d001f": // PR_TRANSPORT_MESSAGE_HEADERS
                    var sb = new StringBuilder();
                    foreach (var h in Message.Headers) if (!h.Field.StartsWith("X-Stub-")) sb.Append(h.Field).Append(": ").Append(h.Value).Append("\r\n");
                    return sb.ToString();
                case "0x1035001e": case "0x1035001f": return Message.MessageId == null ? "" : "<" + Message.MessageId + ">"; // PR_INTERNET_MESSAGE_ID
                case "0x5d01001e": case "0x5d01001f": case "0x0c1f001e": case "0x0c1f001f": case "0x5d02001f": case "0x5d02001e": return SenderAddress; // sender SMTP
                case "0x0c1a001e": case "0x0c1a001f": return SenderName;
                case "0x001a001e": case "0x001a001f": return MessageClass;
                case "0x0037001e": case "0x0037001f": return Message.Subject ?? "";
                case "0x0e060040": return ReceivedTime.ToUniversalTime();
                case "0x00390040": return SentOn.ToUniversalTime();
                case "0x0ff90102": case "0x0fff0102": case "0x66700102": return Encoding.UTF8.GetBytes(EntryID);
                case "0x0e080003": return (int)Size;
            }
            throw new COMException("The property \"" + schemaName + "\" is unknown or cannot be found.", unchecked((int)0x8004010F));
        }

        public void SetProperty(string schemaName, object value)
        {
            string enc = value is byte[] b ? "b:" + Convert.ToBase64String(b) : value is int || value is long || value is short ? "i:" + Convert.ToString(value, CultureInfo.InvariantCulture)
                : value is bool bo ? "i:" + (bo ? 1 : 0) : value is DateTime dt ? "d:" + dt.ToString("o") : "s:" + Convert.ToString(value, CultureInfo.InvariantCulture);
            // The encoded value goes only into the in-memory state, to be written by the next
            // state save, and never changes the MIME data. So setting a tag that GetProperty
            // otherwise derives, such as the one answered from Message.Subject, changes what
            // GetProperty returns but not Subject, unlike Outlook.
            State.Values["prop." + Tag(schemaName)] = enc;
        }

        public static string Tag(string schemaName)
        {
            var n = (schemaName ?? "").Trim().ToLowerInvariant();
            var i = n.LastIndexOf('/');
            return i >= 0 ? n.Substring(i + 1) : n;
        }

        static object DecodeProp(string s)
        {
            var v = s.Length > 1 ? s.Substring(2) : "";
            switch (s.Length > 0 ? s[0] : 's')
            {
                case 'b': return Convert.FromBase64String(v);
                case 'i': return int.Parse(v, CultureInfo.InvariantCulture);
                case 'd': return DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                default: return v;
            }
        }

        public long Size
        {
            get
            {
                // Size is the .eml file's length, or the serialized MIME length for an unsaved
                // item. It is not the MAPI size Outlook reports, so the figures differ from
                // Outlook's for the same mail.
                if (FilePath != null && File.Exists(FilePath)) return new FileInfo(FilePath).Length;
                using (var ms = new MemoryStream()) { Message.WriteTo(ms); return ms.Length; }
            }
        }

        // ---- bodies --------------------------------------------------------------------------

        public string Body
        {
            get
            {
                var t = Message.TextBody;
                if (t == null && Message.HtmlBody != null) t = HtmlToText(Message.HtmlBody);
                return t ?? "";
            }
            set => Rebuild(value ?? "", Message.HtmlBody == null ? null : TextToHtml(value ?? ""));
        }

        /// <summary>Outlook answers HTMLBody for every mail; a plain one is rendered to HTML.</summary>
        public string HTMLBody
        {
            get => Message.HtmlBody ?? TextToHtml(Message.TextBody ?? "");
            set => Rebuild(Message.TextBody != null || value == null ? HtmlToText(value ?? "") : null, value);
        }

        public string RTFBody
        {
            // Outlook's RTFBody is a byte array, and setting it rewrites the body. Here it is a
            // string, and a set value only overrides what RTFBody returns. It leaves Body and
            // HTMLBody unchanged and is kept in memory only, neither in the .eml nor in the state.
            get => RtfOverride ?? TextToRtf(Body);
            set => RtfOverride = value;
        }

        /// <summary>OlBodyFormat numbers: 1 plain, 2 HTML, 3 rich text.</summary>
        public int BodyFormat
        {
            get
            {
                if (int.TryParse(State.Get("bodyformat"), out var f)) return f;
                return Message.HtmlBody != null ? 2 : Message.TextBody != null ? 1 : 0;
            }
            set
            {
                if (value == 2 && Message.HtmlBody == null) Rebuild(Message.TextBody ?? "", TextToHtml(Message.TextBody ?? ""));
                else if (value == 1 && Message.HtmlBody != null) Rebuild(Body, null);
                // Setting 3 only records the number, and the plain or HTML body stays as it was
                // rather than being converted to rich text as Outlook would. Any value other than
                // 3 removes the recorded number.
                if (value == 3) State.Values["bodyformat"] = "3"; else State.Values.Remove("bodyformat");
            }
        }

        void Rebuild(string text, string html)
        {
            var bb = new BodyBuilder { TextBody = text, HtmlBody = html };
            foreach (var a in AttachmentEntities())
            {
                if (IsInlineResource(a)) bb.LinkedResources.Add(a); else bb.Attachments.Add(a);
            }
            Message.Body = bb.ToMessageBody();
        }

        static bool IsInlineResource(MimeEntity e) => !(e is MessagePart) && !string.IsNullOrEmpty(e.ContentId) && !e.IsAttachment;

        public static string TextToHtml(string text) =>
            "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head><body><pre style=\"font-family:Calibri,sans-serif;white-space:pre-wrap\">"
            + WebUtility.HtmlEncode(text) + "</pre></body></html>";

        public static string HtmlToText(string html)
        {
            var s = Regex.Replace(html ?? "", @"<(script|style|head)[^>]*>.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<(br|/p|/div|/tr|/h\d|/li)[^>]*>", "\r\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<[^>]+>", "");
            return WebUtility.HtmlDecode(s).Trim();
        }

        public static string TextToRtf(string text)
        {
            var sb = new StringBuilder(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0 Calibri;}}\f0\fs22 ");
            foreach (var ch in text ?? "")
            {
                if (ch == '\\' || ch == '{' || ch == '}') sb.Append('\\').Append(ch);
                else if (ch == '\n') sb.Append(@"\par ");
                else if (ch == '\r') continue;
                else if (ch > 127) sb.Append(@"\u").Append((int)(short)ch).Append('?');
                else sb.Append(ch);
            }
            return sb.Append('}').ToString();
        }

        // ---- attachments ---------------------------------------------------------------------

        /// <summary>Every part that is not a message body: files, inline images, embedded messages.</summary>
        public List<MimeEntity> AttachmentEntities()
        {
            var list = new List<MimeEntity>();
            if (Message.Body == null) return list;
            foreach (var e in Message.BodyParts)
            {
                if (e is MessagePart) { list.Add(e); continue; }
                if (e is TextPart tp && !tp.IsAttachment && tp.FileName == null && (tp.IsPlain || tp.IsHtml || tp.IsRichText)) continue;
                if (e is MimePart mp && (mp.IsAttachment || mp.FileName != null || mp.ContentId != null || !(mp is TextPart))) list.Add(e);
            }
            return list;
        }

        public void AddAttachment(string path, string displayName)
        {
            var text = Message.TextBody;
            var html = Message.HtmlBody;
            var bb = new BodyBuilder { TextBody = text, HtmlBody = html };
            foreach (var a in AttachmentEntities())
                if (IsInlineResource(a)) bb.LinkedResources.Add(a); else bb.Attachments.Add(a);
            var added = bb.Attachments.Add(path);
            if (!string.IsNullOrEmpty(displayName) && added is MimePart p) p.FileName = displayName;
            Message.Body = bb.ToMessageBody();
        }

        public void RemoveAttachment(MimeEntity entity)
        {
            var bb = new BodyBuilder { TextBody = Message.TextBody, HtmlBody = Message.HtmlBody };
            foreach (var a in AttachmentEntities().Where(a => a != entity))
                if (IsInlineResource(a)) bb.LinkedResources.Add(a); else bb.Attachments.Add(a);
            Message.Body = bb.ToMessageBody();
        }

        /// <summary>Flags the mail for follow-up (Outlook's MarkAsTask); OlMarkInterval/rdoMarkInterval number kept in the state.</summary>
        public void MarkAsTask(int interval)
        {
            State.Values["task"] = interval.ToString(CultureInfo.InvariantCulture);
            State.Save(FilePath);
        }

        /// <summary>Redemption's MarkRead: a mail that was unread and asks for one (Disposition-Notification-To) gets a read receipt unless suppressed.</summary>
        public void MarkRead(bool suppressReceipt)
        {
            var wasUnRead = UnRead;
            UnRead = false;
            var to = Message.Headers["Disposition-Notification-To"];
            if (suppressReceipt || !wasUnRead || string.IsNullOrWhiteSpace(to)) return;
            var r = Draft(null);
            SetAddresses(r.Message.To, to);
            r.Message.Subject = "Read: " + (Message.Subject ?? "");
            r.Body = "Your message\r\n\r\n  Subject: " + (Message.Subject ?? "") + "\r\n\r\nwas read on " + DateTime.Now.ToString("F") + ".";
            r.Send(null);
        }

        // ---- store operations ----------------------------------------------------------------

        public void Save()
        {
            if (Detached)
            {
                if (SourceFile != null && IsMsgFile(SourceFile)) WriteMsg(SourceFile);
                return;
            }
            if (FilePath == null)
            {
                var dir = DraftDir ?? MailStore.DefaultFolder(16);
                Directory.CreateDirectory(dir);
                FilePath = MailStore.NewMailPath(dir);
                if (State.Get("unread") == null) State.Values["unread"] = "false";
                if (State.Get("received") == null) State.Values["received"] = DateTime.UtcNow.ToString("o");
            }
            Message.WriteTo(FilePath);
            State.Save(FilePath);
        }

        /// <summary>"Sends" the mail: it is written to the store's Sent Items folder.</summary>
        public void Send(MailboxAddress fromAccount)
        {
            if (!AllRecipients.Any()) throw new COMException("Outlook does not recognize one or more names.");
            if (fromAccount != null) { Message.From.Clear(); Message.From.Add(fromAccount); }
            if (!Message.From.Mailboxes.Any()) Message.From.Add(MailStore.Accounts[0]);
            Message.Date = DateTimeOffset.Now;
            if (string.IsNullOrEmpty(Message.MessageId)) Message.MessageId = MimeUtils.GenerateMessageId();
            var old = Detached ? null : FilePath;
            var sentPath = MailStore.NewMailPath(MailStore.DefaultFolder(5));
            Message.WriteTo(sentPath);
            var st = new MailState();
            st.Values["unread"] = "false";
            st.Values["received"] = DateTime.UtcNow.ToString("o");
            st.Save(sentPath);
            if (old != null) DeleteFiles(old);
            // The object stays usable and now points at the Sent Items copy, whereas Outlook's
            // item can no longer be used after Send.
            FilePath = sentPath;
            State = st;
            Detached = false;
        }

        public MailData MoveTo(string dir)
        {
            if (FilePath == null) { DraftDir = dir; Save(); return this; }
            var target = Path.Combine(dir, Path.GetFileName(FilePath));
            if (Path.GetFullPath(target) == Path.GetFullPath(FilePath)) return this;
            if (File.Exists(target)) target = MailStore.NewMailPath(dir);
            File.Move(FilePath, target);
            var st = MailState.PathFor(FilePath);
            if (File.Exists(st)) File.Move(st, MailState.PathFor(target));
            FilePath = target;
            return this;
        }

        public MailData CopyTo(string dir)
        {
            var target = MailStore.NewMailPath(dir);
            Message.WriteTo(target);
            State.Save(target);
            return new MailData(target);
        }

        /// <summary>Outlook's Delete moves to Deleted Items (and removes from there); Redemption's deletes.</summary>
        public void Delete(bool toDeletedItems)
        {
            if (Detached || FilePath == null) return;
            var deleted = MailStore.DefaultFolder(3);
            if (toDeletedItems && Path.GetFullPath(Path.GetDirectoryName(FilePath)) != Path.GetFullPath(deleted)) MoveTo(deleted);
            else DeleteFiles(FilePath);
        }

        static void DeleteFiles(string path)
        {
            File.Delete(path);
            if (File.Exists(MailState.PathFor(path))) File.Delete(MailState.PathFor(path));
        }

        public MailData Reply(bool forward = false)
        {
            var o = Message;
            var r = Draft(null).Message;
            if (!forward)
            {
                r.To.AddRange(o.ReplyTo.Mailboxes.Any() ? (IEnumerable<InternetAddress>)o.ReplyTo.Mailboxes : o.From.Mailboxes);
                if (!string.IsNullOrEmpty(o.MessageId)) { r.InReplyTo = o.MessageId; r.References.Add(o.MessageId); }
            }
            var prefix = forward ? "FW: " : "RE: ";
            var subj = o.Subject ?? "";
            r.Subject = subj.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? subj : prefix + subj;
            var head = "From: " + Addresses(o.From) + "\r\nSent: " + SentOn.ToString("F") + "\r\nTo: " + Addresses(o.To)
                       + (o.Cc.Count > 0 ? "\r\nCc: " + Addresses(o.Cc) : "") + "\r\nSubject: " + subj;
            var text = "\r\n\r\n-----Original Message-----\r\n" + head + "\r\n\r\n" + Body;
            string html = null;
            if (o.HtmlBody != null)
            {
                var m = Regex.Match(o.HtmlBody, @"<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                var inner = m.Success ? m.Groups[1].Value : o.HtmlBody;
                html = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head><body><p></p><hr><p>"
                       + WebUtility.HtmlEncode(head).Replace("\r\n", "<br>") + "</p>" + inner + "</body></html>";
            }
            var bb = new BodyBuilder { TextBody = text, HtmlBody = html };
            if (forward)
                foreach (var a in AttachmentEntities())
                    if (IsInlineResource(a)) bb.LinkedResources.Add(a); else bb.Attachments.Add(a);
            r.Body = bb.ToMessageBody();
            return new MailData(r) { DraftDir = MailStore.DefaultFolder(16) };
        }

        /// <summary>An S/MIME message's inner content; encrypted content needs a private key this store has not.</summary>
        public MailData Decrypted()
        {
            var body = Message.Body;
            if (body is MultipartSigned signed) body = signed[0];
            else if (body is ApplicationPkcs7Mime p7 && p7.SecureMimeType == SecureMimeType.SignedData)
                p7.Verify(out body);
            else if (IsEncrypted)
                throw new COMException("Error decrypting the message: no certificate with a private key was found to decrypt this message.", unchecked((int)0x80090008));
            var m = new MimeMessage(Message.Headers.Where(h => h.Id != HeaderId.ContentType && h.Id != HeaderId.ContentTransferEncoding && h.Id != HeaderId.MimeVersion)) { Body = body };
            return new MailData(m) { Detached = true, State = State };
        }

        // ---- SaveAs --------------------------------------------------------------------------

        /// <summary>OlSaveAsType/rdoSaveAsType numbers: 0 txt, 1 rtf, 2 oft, 3 msg, 4 doc, 5 html, 9 msg unicode, 10 mhtml, 1024 rfc822, 1026 html with embedded images.</summary>
        public void SaveAs(string path, object type)
        {
            int t = type == null || type is System.Reflection.Missing ? 3 : Convert.ToInt32(type, CultureInfo.InvariantCulture);
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            switch (t)
            {
                case 0: File.WriteAllText(path, HeaderBlock("\t", "\r\n") + "\r\n" + Body, Encoding.UTF8); break;
                // Types 1 and 4 are both written as RTF text, so type 4 gives no Word document as
                // it would in Outlook.
                case 1: case 4: File.WriteAllText(path, TextToRtf(HeaderBlock("\t", "\n") + "\n" + Body), Encoding.ASCII); break;
                // The template type 2 and type 9 are written exactly like type 3, as one MsgKit
                // conversion of the MIME data.
                case 2: case 3: case 9: WriteMsg(path); break;
                case 5: File.WriteAllText(path, HtmlWithHeader(false), Encoding.UTF8); break;
                case 1026: File.WriteAllText(path, HtmlWithHeader(true), Encoding.UTF8); break;
                // Type 10 writes the raw MIME message, the same as type 1024, not the MHTML file
                // Outlook would write.
                case 10: case 1024: Message.WriteTo(path); break;
                default: throw new COMException("The file type " + t + " is not supported for mail items.");
            }
        }

        string HeaderBlock(string sep, string nl)
        {
            var m = Message;
            return "From:" + sep + Addresses(m.From) + nl + "Sent:" + sep + SentOn.ToString("F") + nl + "To:" + sep + Addresses(m.To) + nl
                   + (m.Cc.Count > 0 ? "Cc:" + sep + Addresses(m.Cc) + nl : "") + "Subject:" + sep + (m.Subject ?? "") + nl;
        }

        string HtmlWithHeader(bool embedImages)
        {
            var html = HTMLBody;
            if (embedImages)
                foreach (var part in AttachmentEntities().OfType<MimePart>().Where(p => p.ContentId != null))
                    using (var ms = new MemoryStream())
                    {
                        part.Content.DecodeTo(ms);
                        html = Regex.Replace(html, "cid:" + Regex.Escape(part.ContentId), "data:" + part.ContentType.MimeType + ";base64," + Convert.ToBase64String(ms.ToArray()), RegexOptions.IgnoreCase);
                    }
            var header = "<div style=\"font-family:Calibri,sans-serif;font-size:11pt\">" + WebUtility.HtmlEncode(HeaderBlock(" ", "\n")).Replace("\n", "<br>") + "</div><hr>";
            var m = Regex.Match(html, "<body[^>]*>", RegexOptions.IgnoreCase);
            return m.Success ? html.Insert(m.Index + m.Length, header) : header + html;
        }

        /// <summary>.msg written with MsgKit from the MIME data.</summary>
        public void WriteMsg(string path)
        {
            using (var eml = new MemoryStream())
            {
                Message.WriteTo(eml);
                eml.Position = 0;
                using (var msg = new MemoryStream())
                {
                    MsgKit.Converter.ConvertEmlToMsg(eml, msg);
                    File.WriteAllBytes(path, msg.ToArray());
                }
            }
        }
    }

    /// <summary>One attachment of a message (a MIME part, or a message/rfc822 part = embedded item).</summary>
    internal sealed class AttachmentData
    {
        public readonly MailData Owner;
        public readonly MimeEntity Entity;

        public AttachmentData(MailData owner, MimeEntity entity) { Owner = owner; Entity = entity; }

        public bool IsEmbedded => Entity is MessagePart;

        public string FileName
        {
            get
            {
                var n = Entity.ContentDisposition?.FileName ?? Entity.ContentType?.Name;
                if (IsEmbedded)
                {
                    if (!string.IsNullOrEmpty(n)) return n;
                    var s = ((MessagePart)Entity).Message?.Subject;
                    s = string.IsNullOrWhiteSpace(s) ? "Untitled" : s;
                    foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
                    return s + ".msg";
                }
                return string.IsNullOrEmpty(n) ? "Untitled Attachment" : n;
            }
        }

        public byte[] Data
        {
            get
            {
                using (var ms = new MemoryStream())
                {
                    if (Entity is MessagePart mp) mp.Message.WriteTo(ms);
                    else ((MimePart)Entity).Content?.DecodeTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>Inline image referenced as cid: in the HTML body (Redemption's Hidden).</summary>
        public bool Hidden => !IsEmbedded && !string.IsNullOrEmpty(Entity.ContentId) && (Owner.Message.HtmlBody ?? "").IndexOf("cid:" + Entity.ContentId, StringComparison.OrdinalIgnoreCase) >= 0;

        public MailData Embedded => IsEmbedded ? new MailData(((MessagePart)Entity).Message) { Detached = true } : null;

        /// <summary>File bytes; an embedded message is written as .msg like Outlook does.</summary>
        public void SaveAsFile(string path)
        {
            if (IsEmbedded) Embedded.WriteMsg(path);
            else File.WriteAllBytes(path, Data);
        }

        public object GetProperty(string schemaName)
        {
            switch (MailData.Tag(schemaName))
            {
                case "0x37010102": return Data; // PR_ATTACH_DATA_BIN
                case "0x3712001e": case "0x3712001f": return Entity.ContentId ?? ""; // PR_ATTACH_CONTENT_ID
                case "0x3707001e": case "0x3707001f": case "0x3704001f": case "0x3704001e": return FileName;
                case "0x370e001e": case "0x370e001f": return Entity.ContentType.MimeType;
                case "0x37140003": return Hidden ? 4 : 0;
                case "0x7ffe000b": return Hidden;
                case "0x0e200003": return Data.Length;
            }
            throw new COMException("The property \"" + schemaName + "\" is unknown or cannot be found.", unchecked((int)0x8004010F));
        }
    }
}
