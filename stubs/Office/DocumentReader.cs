// Stand-in helper for Word, Excel and PowerPoint (Microsoft Office, not available here): reads the text of a
// file that an Office application is asked to open (HTML, plain text, RTF, .docx/.xlsx/.pptx). Layout,
// images and binary Office 97-2003 formats are not read.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Microsoft.Office.StandIn
{
    internal static class DocumentReader
    {
        /// <summary>Whole text of a document (Word): the format is told by the content, not by the extension.</summary>
        public static string ReadText(string path)
        {
            byte[] bytes = ReadBytes(path);
            if (IsZip(bytes))
            {
                using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                {
                    // Only the main document part is walked, so headers, footers, footnotes,
                    // comments, images and formatting are lost, unlike Word, which reads and shows
                    // them.
                    if (zip.GetEntry("word/document.xml") != null) return XmlText(zip.GetEntry("word/document.xml"));
                    if (zip.GetEntry("xl/workbook.xml") != null) return string.Join("\n\n", ReadSheets(zip));
                    if (zip.GetEntry("ppt/presentation.xml") != null) return string.Join("\n\n", ReadSlides(zip, out _, out _));
                }
                throw Unreadable(path);
            }
            if (bytes.Length >= 8 && BitConverter.ToUInt64(bytes, 0) == 0xE11AB1A1E011CFD0UL) throw Unreadable(path); // OLE2 (.doc/.xls/.ppt)
            string text = Decode(bytes);
            string head = text.Length > 4096 ? text.Substring(0, 4096) : text;
            if (head.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal)) return HtmlToText(RtfPipe.Rtf.ToHtml(text));
            if (Regex.IsMatch(head, @"<(html|body|!doctype\s+html|head|div|p|table)\b", RegexOptions.IgnoreCase)) return HtmlToText(text);
            return text.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>Sheets of an .xlsx workbook, each as tab-separated rows.</summary>
        public static List<string> ReadWorkbook(string path)
        {
            byte[] bytes = ReadBytes(path);
            if (!IsZip(bytes)) throw Unreadable(path);
            using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read)) return ReadSheets(zip);
        }

        /// <summary>Slides of a .pptx presentation, each as its text; the slide size in points.</summary>
        public static List<string> ReadPresentation(string path, out double width, out double height)
        {
            byte[] bytes = ReadBytes(path);
            if (!IsZip(bytes)) throw Unreadable(path);
            using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read)) return ReadSlides(zip, out width, out height);
        }

        public static string HtmlToText(string html)
        {
            string s = Regex.Replace(html, @"<!--.*?-->|<(head|style|script|title)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s+", " ");
            s = Regex.Replace(s, @"<br\b[^>]*>|</?(p|div|tr|h[1-6]|li|ul|ol|table|blockquote|pre|hr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<t[dh]\b[^>]*>", "\t", RegexOptions.IgnoreCase);
            s = WebUtility.HtmlDecode(Regex.Replace(s, @"<[^>]*>", "")).Replace('\u00A0', ' ');
            var lines = s.Split('\n').Select(l => l.Trim(' ', '\t'));
            return Regex.Replace(string.Join("\n", lines), @"\n{3,}", "\n\n").Trim('\n');
        }

        private static byte[] ReadBytes(string path)
        {
            if (!File.Exists(path)) throw new COMException("The file could not be found: " + path, unchecked((int)0x800A1436));
            return File.ReadAllBytes(path);
        }

        private static Exception Unreadable(string path) =>
            new COMException("The stand-in cannot read this file format (only HTML, text, RTF, .docx, .xlsx, .pptx): " + path, unchecked((int)0x800A175D));

        private static bool IsZip(byte[] b) => b.Length > 4 && b[0] == 'P' && b[1] == 'K' && b[2] == 3 && b[3] == 4;

        private static string Decode(byte[] bytes)
        {
            using (var reader = new StreamReader(new MemoryStream(bytes), DetectEncoding(bytes), true)) return reader.ReadToEnd();
        }

        private static Encoding DetectEncoding(byte[] bytes)
        {
            string ascii = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 4096));
            var m = Regex.Match(ascii, @"charset\s*=\s*[""']?([\w-]+)", RegexOptions.IgnoreCase);
            if (m.Success) { try { return Encoding.GetEncoding(m.Groups[1].Value); } catch (ArgumentException) { } }
            try { new UTF8Encoding(false, true).GetString(bytes); return new UTF8Encoding(false); }
            catch (DecoderFallbackException) { }
            try { return Encoding.GetEncoding(1252); } catch (Exception) { return Encoding.GetEncoding(28591); }
        }

        /// <summary>Text of an OOXML part: runs ("t"), tabs and breaks, one line per paragraph ("p").</summary>
        private static string XmlText(ZipArchiveEntry entry)
        {
            var sb = new StringBuilder();
            Walk(entry, (r, start) =>
            {
                string name = r.LocalName;
                if (start && name == "tab") sb.Append('\t');
                else if (start && (name == "br" || name == "cr")) sb.Append('\n');
                else if (!start && name == "p") sb.Append('\n');
            }, text => sb.Append(text), "t");
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>Reads an XML part, reporting element starts/ends and the text inside elements named in textElements.</summary>
        private static void Walk(ZipArchiveEntry entry, Action<XmlReader, bool> element, Action<string> text, params string[] textElements)
        {
            bool inText = false;
            using (var xml = XmlReader.Create(entry.Open()))
            {
                while (xml.Read())
                {
                    switch (xml.NodeType)
                    {
                        case XmlNodeType.Element:
                            element(xml, true);
                            if (xml.IsEmptyElement) element(xml, false);
                            else if (textElements.Contains(xml.LocalName)) inText = true;
                            break;
                        case XmlNodeType.EndElement:
                            if (textElements.Contains(xml.LocalName)) inText = false;
                            element(xml, false);
                            break;
                        case XmlNodeType.Text: case XmlNodeType.CDATA: case XmlNodeType.Whitespace: case XmlNodeType.SignificantWhitespace:
                            if (inText) text(xml.Value);
                            break;
                    }
                }
            }
        }

        private static IEnumerable<ZipArchiveEntry> Numbered(ZipArchive zip, string prefix) =>
            zip.Entries.Where(e => Regex.IsMatch(e.FullName, "^" + Regex.Escape(prefix) + @"\d+\.xml$"))
                       .OrderBy(e => int.Parse(Regex.Match(e.FullName, @"(\d+)\.xml$").Groups[1].Value));

        private static List<string> ReadSheets(ZipArchive zip)
        {
            var shared = new List<string>();
            var sb = new StringBuilder();
            var sst = zip.GetEntry("xl/sharedStrings.xml");
            if (sst != null)
                Walk(sst, (r, start) => { if (r.LocalName == "si" && !start) { shared.Add(sb.ToString()); sb.Clear(); } }, t => sb.Append(t), "t");
            var sheets = new List<string>();
            foreach (var entry in Numbered(zip, "xl/worksheets/sheet"))
            {
                var rows = new List<string>();
                var cells = new List<string>();
                string type = null;
                Walk(entry, (r, start) =>
                {
                    string name = r.LocalName;
                    if (name == "c" && start) { type = r.GetAttribute("t"); sb.Clear(); }
                    else if (name == "c") cells.Add(type == "s" && int.TryParse(sb.ToString(), out int i) && i < shared.Count ? shared[i] : type == "b" ? (sb.ToString() == "1" ? "TRUE" : "FALSE") : sb.ToString());
                    else if (name == "row" && !start) { rows.Add(string.Join("\t", cells).TrimEnd('\t')); cells.Clear(); }
                }, t => sb.Append(t), "v", "t");
                sheets.Add(string.Join("\n", rows));
            }
            return sheets;
        }

        private static List<string> ReadSlides(ZipArchive zip, out double width, out double height)
        {
            width = 720; height = 540; // 10 x 7.5 in
            using (var xml = XmlReader.Create(zip.GetEntry("ppt/presentation.xml").Open()))
            {
                while (xml.Read())
                {
                    if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "sldSz"
                        && long.TryParse(xml.GetAttribute("cx"), out long cx) && long.TryParse(xml.GetAttribute("cy"), out long cy))
                    {
                        width = cx / 12700.0; height = cy / 12700.0; // EMU -> points
                        break;
                    }
                }
            }
            // Slides are taken in the order of their file-name numbers, and hidden slides are
            // included. PowerPoint follows the presentation's own slide list instead.
            return Numbered(zip, "ppt/slides/slide").Select(XmlText).ToList();
        }
    }
}
