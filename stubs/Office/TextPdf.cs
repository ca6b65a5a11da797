// Stand-in helper for Word, Excel and PowerPoint (Microsoft Office, not available here): writes the text of
// an opened document as a PDF with PDFsharp (page size, orientation, margins and font as set on the document)
// or as a text file. A small font resolver finds TrueType fonts on the machine (PDFsharp needs one off Windows).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Microsoft.Office.StandIn
{
    /// <summary>A run of text laid out on pages of one size (a Word document, an Excel sheet, a slide).</summary>
    internal sealed class TextSection
    {
        public string Text = "";
        public double Width = 595.3, Height = 841.9;               // points (A4 portrait)
        public double Left = 72, Top = 72, Right = 72, Bottom = 72;
        public string FontName = "Calibri";
        public double FontSize = 11;
        public bool Bold, Italic, Underline, Strikeout;
    }

    internal static class TextPdf
    {
        public static void Write(string path, IEnumerable<TextSection> sections)
        {
            SystemFontResolver.Install();
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            using (var pdf = new PdfDocument())
            {
                foreach (var s in sections) WriteSection(pdf, s);
                if (pdf.PageCount == 0) pdf.AddPage();
                pdf.Save(path);
            }
        }

        private static void WriteSection(PdfDocument pdf, TextSection s)
        {
            var style = (s.Bold ? XFontStyleEx.Bold : 0) | (s.Italic ? XFontStyleEx.Italic : 0)
                      | (s.Underline ? XFontStyleEx.Underline : 0) | (s.Strikeout ? XFontStyleEx.Strikeout : 0);
            var font = new XFont(string.IsNullOrWhiteSpace(s.FontName) ? "Calibri" : s.FontName, s.FontSize > 0 ? s.FontSize : 11, style,
                                 new XPdfFontOptions(PdfFontEncoding.Unicode));
            double lineHeight = font.GetHeight();
            double width = Math.Max(s.Width - s.Left - s.Right, 36);
            XGraphics gfx = null;
            double y = 0;
            void NewPage()
            {
                gfx?.Dispose();
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(s.Width);
                page.Height = XUnit.FromPoint(s.Height);
                gfx = XGraphics.FromPdfPage(page);
                y = s.Top;
            }
            NewPage();
            // Text is drawn in black in one font, line by line. Tables, images, colours and the
            // document's own layout, which Office keeps in its PDFs, are not reproduced.
            foreach (string line in Wrap(gfx, font, s.Text ?? "", width))
            {
                if (y + lineHeight > s.Height - s.Bottom && y > s.Top) NewPage();
                if (line.Length > 0) gfx.DrawString(line, font, XBrushes.Black, new XRect(s.Left, y, width, lineHeight), XStringFormats.TopLeft);
                y += lineHeight;
            }
            gfx.Dispose();
        }

        /// <summary>Breaks each paragraph into lines that fit the width (long words are cut).</summary>
        private static IEnumerable<string> Wrap(XGraphics gfx, XFont font, string text, double width)
        {
            foreach (string paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ").Split('\n'))
            {
                var line = new StringBuilder();
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (gfx.MeasureString(candidate, font).Width <= width) { line.Clear().Append(candidate); continue; }
                    if (line.Length > 0) { yield return line.ToString(); line.Clear(); }
                    string rest = word;
                    while (rest.Length > 1 && gfx.MeasureString(rest, font).Width > width)
                    {
                        int n = rest.Length - 1;
                        while (n > 1 && gfx.MeasureString(rest.Substring(0, n), font).Width > width) n--;
                        yield return rest.Substring(0, n);
                        rest = rest.Substring(n);
                    }
                    line.Append(rest);
                }
                yield return line.ToString();
            }
        }

        public static void WriteText(string path, string text, Encoding encoding)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"), encoding);
        }
    }

    /// <summary>Maps font family names to TrueType files on this machine (DejaVu/Liberation/Noto as substitutes);
    /// falls back to the Segoe WP fonts that ship with PDFsharp.</summary>
    internal sealed class SystemFontResolver : IFontResolver
    {
        private static readonly object Gate = new object();
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void Install()
        {
            lock (Gate)
            {
                if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new SystemFontResolver();
            }
        }

        private SystemFontResolver()
        {
            var dirs = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts",
                               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts") };
            foreach (string dir in dirs.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)))
                foreach (string file in Directory.EnumerateFiles(dir, "*.ttf", SearchOption.AllDirectories))
                {
                    string key = Key(Path.GetFileNameWithoutExtension(file));
                    if (!_files.ContainsKey(key)) _files[key] = file;
                }
        }

        private static string Key(string name) => new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            string[] styles = bold && italic ? new[] { "bolditalic", "boldoblique", "bi", "z" } : bold ? new[] { "bold", "bd", "b" }
                            : italic ? new[] { "italic", "oblique", "i" } : new[] { "", "regular", "book", "roman", "r" };
            string family = Key(familyName);
            var families = new List<string> { family };
            if (family.Contains("mono") || family.Contains("courier") || family.Contains("consol")) families.AddRange(new[] { "liberationmono", "dejavusansmono", "notosansmono" });
            else if (family.Contains("times") || family.Contains("serif") && !family.Contains("sans") || family.Contains("georgia") || family.Contains("cambria"))
                families.AddRange(new[] { "liberationserif", "dejavuserif", "notoserif" });
            families.AddRange(new[] { "liberationsans", "dejavusans", "notosans" });
            foreach (string f in families)
            {
                foreach (string st in styles)
                    if (_files.TryGetValue(f + st, out string file)) return new FontResolverInfo(file);
                if ((bold || italic) && _files.TryGetValue(f, out string regular)) return new FontResolverInfo(regular, bold, italic);
            }
            return new FontResolverInfo(bold ? "*SegoeWPBold" : "*SegoeWP", false, italic);
        }

        public byte[] GetFont(string faceName) =>
            faceName == "*SegoeWPBold" ? PdfSharp.WPFonts.FontDataHelper.SegoeWPBold
            : faceName == "*SegoeWP" ? PdfSharp.WPFonts.FontDataHelper.SegoeWP
            : File.ReadAllBytes(faceName);
    }
}
