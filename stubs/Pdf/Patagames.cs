// Stand-in for the Patagames PDF SDK (Pdfium.Net: Patagames.Pdf*, not available here): PdfCommon, PdfDocument
// (load, page count, save and password protection through PDFsharp) and PdfPrintDocument, a real
// System.Drawing.Printing.PrintDocument that prints one PDF page per printed page: the page's words, read with
// PdfPig, drawn at their places (scaled to fit, actual size or a custom scale; centred; turned with the page).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using Patagames.Pdf.Enums;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace Patagames.Pdf
{
    public enum EncriptionAlgorithm { Standard_RC4 = 0, Standard_AES128 = 1, Standard_AES256 = 2 }
}

namespace Patagames.Pdf.Enums
{
    public enum SaveFlags { None = 0, Incremental = 1, NoIncremental = 2, RemoveSecurity = 3 }

    /// <summary>Bits as in the PDF standard's user access permissions (P entry).</summary>
    [Flags]
    public enum PdfUserAccessPermission
    {
        PermitPrint = 4, PermitModifyDocument = 8, PermitExtractContent = 16, PermitAddAnnotsAndForms = 32, PermitFillForms = 256,
        PermitExtractForAccessibility = 512, PermitAssembleDocument = 1024, PermitPrintHighQuality = 2048,
        PermitAll = PermitPrint | PermitModifyDocument | PermitExtractContent | PermitAddAnnotsAndForms | PermitFillForms
                  | PermitExtractForAccessibility | PermitAssembleDocument | PermitPrintHighQuality
    }
}

namespace Patagames.Pdf.Net
{
    public static class PdfCommon
    {
        public static bool IsInitialize { get; private set; }
        /// <summary>
        /// Only sets the flag in this stub and ignores the license key and paths, whereas the SDK
        /// loads its native Pdfium library here.
        /// </summary>
        public static void Initialize(string licenseKey = null, string specificPath = null, string iccPath = null) => IsInitialize = true;
        public static void Release() => IsInitialize = false;
    }

    public class PdfPageCollection
    {
        internal PdfPageCollection(int count) { Count = count; }
        public int Count { get; }
    }

    public class PdfDocument : IDisposable
    {
        private string _userPassword, _ownerPassword;
        private bool _protect;
        internal byte[] Content { get; private set; }
        internal string Password { get; }

        private PdfDocument(byte[] content, string password)
        {
            Content = content;
            Password = password;
            using (var pdf = Open()) Pages = new PdfPageCollection(pdf.NumberOfPages);
        }

        public PdfPageCollection Pages { get; }

        public static PdfDocument Load(byte[] content, object forms = null, string password = null) => new PdfDocument(content, password);

        internal UglyToad.PdfPig.PdfDocument Open() =>
            UglyToad.PdfPig.PdfDocument.Open(Content, new UglyToad.PdfPig.ParsingOptions { Password = Password ?? "" });

        /// <summary>Protection set with SetPasswordProtection (no passwords: none) applies when the document is saved.</summary>
        public void SetPasswordProtection(string userPassword, string ownerPassword, PdfUserAccessPermission permissions, bool encryptMetadata,
            EncriptionAlgorithm algorithm)
        {
            // The permissions, encryptMetadata and algorithm arguments are ignored in this stub;
            // only the two passwords reach the saved file.
            _userPassword = userPassword;
            _ownerPassword = ownerPassword;
            _protect = !string.IsNullOrEmpty(userPassword) || !string.IsNullOrEmpty(ownerPassword);
        }

        /// <summary>Rewrites the document in memory (RemoveSecurity: without its encryption).</summary>
        public bool Save(SaveFlags flags, int version = 0)
        {
            using (var pdf = Password == null ? PdfReader.Open(new MemoryStream(Content), PdfDocumentOpenMode.Modify)
                                              : PdfReader.Open(new MemoryStream(Content), Password, PdfDocumentOpenMode.Modify))
            using (var output = new MemoryStream())
            {
                if (_protect)
                {
                    pdf.SecuritySettings.UserPassword = _userPassword;
                    pdf.SecuritySettings.OwnerPassword = _ownerPassword;
                }
                else if (flags == SaveFlags.RemoveSecurity) pdf.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
                pdf.Save(output);
                Content = output.ToArray();
            }
            return true;
        }

        public bool Save(string path, SaveFlags flags, int version = 0)
        {
            Save(flags, version);
            File.WriteAllBytes(path, Content);
            return true;
        }

        /// <summary>
        /// Releases nothing in this stub, whereas the SDK frees the native document handle here.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Patagames.Pdf.Net.Controls.WinForms
{
    public enum PrintSizeMode { Fit = 0, ActualSize = 1, CustomScale = 2 }

    public class PdfPrintDocument : PrintDocument
    {
        private sealed class PageText
        {
            public double Width, Height;
            public List<(string Text, double Left, double Top, double Size)> Runs = new List<(string, double, double, double)>();
        }

        private readonly PdfDocument _document;
        private List<PageText> _pages;
        private int _next, _last;
        private readonly Dictionary<int, System.Drawing.Font> _fonts = new Dictionary<int, System.Drawing.Font>();

        public PdfPrintDocument(PdfDocument document) { _document = document; }

        public bool AutoRotate { get; set; } = true;
        public bool AutoCenter { get; set; }
        public PrintSizeMode PrintSizeMode { get; set; } = PrintSizeMode.Fit;
        /// <summary>Scale in percent, used with PrintSizeMode.CustomScale.</summary>
        public int Scale { get; set; } = 100;

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            _pages = new List<PageText>();
            using (var pdf = _document.Open())
            {
                foreach (var page in pdf.GetPages())
                {
                    var text = new PageText { Width = page.Width, Height = page.Height };
                    // Words on one line joined by spaces into runs; a wide gap (a column) starts a new run.
                    var words = page.GetWords().Where(w => w.Letters.Count > 0).Select(w =>
                    {
                        double size = w.Letters[0].PointSize > 0 ? w.Letters[0].PointSize : w.BoundingBox.Height;
                        return (w.Text, Left: w.BoundingBox.Left, Right: w.BoundingBox.Right, Top: page.Height - w.Letters[0].StartBaseLine.Y - size * 0.8, Size: size);
                    }).OrderBy(w => Math.Round(w.Top / 2)).ThenBy(w => w.Left);
                    double lastRight = 0;
                    foreach (var w in words)
                    {
                        int n = text.Runs.Count - 1;
                        if (n >= 0 && Math.Abs(text.Runs[n].Top - w.Top) < w.Size / 2 && w.Left - lastRight < 2 * w.Size && w.Left >= lastRight - 1)
                            text.Runs[n] = (text.Runs[n].Text + " " + w.Text, text.Runs[n].Left, text.Runs[n].Top, text.Runs[n].Size);
                        else text.Runs.Add((w.Text, w.Left, w.Top, w.Size));
                        lastRight = w.Right;
                    }
                    _pages.Add(text);
                }
            }
            bool some = PrinterSettings.PrintRange == PrintRange.SomePages;
            _next = Math.Max(0, some ? PrinterSettings.FromPage - 1 : 0);
            _last = Math.Min(_pages.Count - 1, some ? PrinterSettings.ToPage - 1 : _pages.Count - 1);
            if (_next > _last) e.Cancel = true;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            var page = _pages[_next];
            var g = e.Graphics;
            g.PageUnit = GraphicsUnit.Point;
            double areaW = e.PageBounds.Width * 0.72, areaH = e.PageBounds.Height * 0.72; // 1/100 in -> pt
            if (AutoRotate && (page.Width > page.Height) != (areaW > areaH))
            {
                g.TranslateTransform((float)areaW, 0);
                g.RotateTransform(90);
                double w = areaW; areaW = areaH; areaH = w;
            }
            double scale = PrintSizeMode == PrintSizeMode.ActualSize ? 1 : PrintSizeMode == PrintSizeMode.CustomScale ? Scale / 100.0
                         : Math.Min(areaW / page.Width, areaH / page.Height);
            double x0 = AutoCenter ? (areaW - page.Width * scale) / 2 : 0, y0 = AutoCenter ? (areaH - page.Height * scale) / 2 : 0;
            foreach (var run in page.Runs)
            {
                // Only the page's words are drawn, in one generic sans-serif font, so images,
                // vector graphics and the original fonts are not printed, whereas the SDK renders
                // the whole page.
                var font = Font(run.Size * scale);
                g.DrawString(run.Text, font, Brushes.Black, (float)(x0 + run.Left * scale), (float)(y0 + run.Top * scale));
            }
            _next++;
            e.HasMorePages = _next <= _last;
        }

        protected override void OnEndPrint(PrintEventArgs e)
        {
            base.OnEndPrint(e);
            foreach (var font in _fonts.Values) font.Dispose();
            _fonts.Clear();
        }

        private System.Drawing.Font Font(double size)
        {
            int key = Math.Max(1, (int)Math.Round(size * 2));
            if (!_fonts.TryGetValue(key, out var font))
                _fonts[key] = font = new System.Drawing.Font(FontFamily.GenericSansSerif, key / 2f, GraphicsUnit.Point);
            return font;
        }
    }
}

// Named only by `using` (1:LinkFiles/LinkEditor.cs).
namespace Patagames.Pdf.Net.Objects { internal static class NamespaceMarker { } }
