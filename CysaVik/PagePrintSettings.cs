/*
 * Holds the printer and page setup of one print target in a profile and exchanges it with
 * System.Drawing.Printing. The AssignFrom methods copy values in: the PrinterSettings overload
 * copies the printer values and then calls the PageSettings overload with the printer's
 * DefaultPageSettings. The AssignTo methods are split the same way, so a caller applies both to
 * set printer and page. AddValuesForCSVExport writes only the values that differ from a fresh
 * instance. The page range, rotation, centering, scaling and image options are not touched by the
 * Assign methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using CysaVik.Classes.CSV;

namespace CysaVik
{
    /// <summary>
    /// The printer and page setup that a profile prints the message or its attachments with.
    /// </summary>
    public class PagePrintSettings
    {
        /// <summary>
        /// As the first member, UseDefault is the value of a fresh instance. The export writes the
        /// members as 0, 1 and 2.
        /// </summary>
        public enum AutoRotateOptions
        {
            UseDefault,
            DoNotRotate,
            DoAutoRotate
        }

        /// <summary>
        /// PrintSizeModeOption has no initializer, so a fresh instance holds Fit, the first member.
        /// </summary>
        public enum PrintSizeModeOptions
        {
            Fit,
            ActualSize,
            CustomScale
        }

        public string PrinterName { get; set; } = "";
        public bool Collate { get; set; }
        public short Copies { get; set; } = 1;
        public Duplex Duplex { get; set; } = Duplex.Default;
        public PrintRange PrintRange { get; set; } = PrintRange.AllPages;
        public bool PrintToFile { get; set; }
        public bool Color { get; set; } = true;
        public bool Landscape { get; set; }
        /// <summary>
        /// System.Drawing.Printing measures margins in hundredths of an inch, so 100 means one inch
        /// on each side.
        /// </summary>
        public Margins Margins { get; set; } = new Margins(100, 100, 100, 100);
        /// <summary>
        /// Paper size, source and resolution stay null until they are assigned. A null value leaves
        /// the target's own setting unchanged in AssignToPageSettings.
        /// </summary>
        public PaperSize PaperSize { get; set; }
        public PaperSource PaperSource { get; set; }
        public PrinterResolution PrinterResolution { get; set; }

        public PageRange PageRange { get; set; } = new PageRange();
        public AutoRotateOptions AutoRotateOption { get; set; } = AutoRotateOptions.UseDefault;
        public bool AutoCenterContent { get; set; }
        public PrintSizeModeOptions PrintSizeModeOption { get; set; }
        public int ScalingInPercent { get; set; } = 100;
        public bool PrintImagesInActualSize { get; set; } = true;
        public bool ShrinkOversizedImages { get; set; } = true;
        public bool PrintOnlyOneAttachmentPerName { get; set; }

        public void AssignFromPageSettings(PrinterSettings printerSettings)
        {
            PrinterName = printerSettings.PrinterName;
            Collate = printerSettings.Collate;
            Copies = printerSettings.Copies;
            Duplex = printerSettings.Duplex;
            PrintRange = printerSettings.PrintRange;
            PrintToFile = printerSettings.PrintToFile;
            // The page values come from the printer's default page settings, not from any page of
            // a document.
            AssignFromPageSettings(printerSettings.DefaultPageSettings);
        }

        public void AssignFromPageSettings(PageSettings pageSettings)
        {
            Color = pageSettings.Color;
            Landscape = pageSettings.Landscape;
            Margins = pageSettings.Margins;
            PaperSize = pageSettings.PaperSize;
            PaperSource = pageSettings.PaperSource;
            PrinterResolution = pageSettings.PrinterResolution;
        }

        /// <summary>
        /// An empty printer name keeps the system's default printer.
        /// </summary>
        public void AssignToPageSettings(PrinterSettings printerSettings)
        {
            // The other printer values are always written, including when the printer name is
            // kept.
            if (!string.IsNullOrEmpty(PrinterName))
                printerSettings.PrinterName = PrinterName;
            printerSettings.Collate = Collate;
            printerSettings.Copies = Copies;
            printerSettings.Duplex = Duplex;
            printerSettings.PrintRange = PrintRange;
            printerSettings.PrintToFile = PrintToFile;
        }

        /// <summary>
        /// Paper size, source and resolution are set only when the profile holds one.
        /// </summary>
        public void AssignToPageSettings(PageSettings pageSettings)
        {
            pageSettings.Color = Color;
            pageSettings.Landscape = Landscape;
            pageSettings.Margins = Margins;
            if (PaperSize != null)
                pageSettings.PaperSize = PaperSize;
            if (PaperSource != null)
                pageSettings.PaperSource = PaperSource;
            if (PrinterResolution != null)
                pageSettings.PrinterResolution = PrinterResolution;
        }

        /// <summary>
        /// Adds the settings that differ from a fresh instance under the target's columns
        /// ("TaskPrintMessageSettings..." or "TaskPrintAttachmentSettings..."); paper size, source
        /// and resolution are exported whenever they are set. Enums are written as numbers.
        /// </summary>
        public void AddValuesForCSVExport(Dictionary<ColumnInfo.ProfileProperties, string> dictValues, TaskPrint.Targets target)
        {
            // A fresh instance supplies the baseline. For example, Copies 2 against the default of
            // 1 exports "2", while Copies 1 adds nothing.
            var defaults = new PagePrintSettings();
            // The prefix plus the name passed to Add must match a ProfileProperties member
            // exactly, such as "TaskPrintMessageSettingsCopies". Otherwise Enum.Parse throws.
            var prefix = target == TaskPrint.Targets.Message ? "TaskPrintMessageSettings" : "TaskPrintAttachmentSettings";

            // Booleans go through Importer.GetBoolAsString, and enums become their number, so
            // DoAutoRotate gives "2". Other values use ToString, with null as "". Dictionary.Add
            // throws when the key is already present.
            void Add(bool differs, string name, object value)
            {
                if (differs)
                    dictValues.Add((ColumnInfo.ProfileProperties)Enum.Parse(typeof(ColumnInfo.ProfileProperties), prefix + name),
                        value is bool b ? Importer.GetBoolAsString(b) : value is Enum ? Convert.ToInt32(value).ToString() : value?.ToString() ?? "");
            }

            Add(AutoRotateOption != defaults.AutoRotateOption, "AutoRotate", AutoRotateOption);
            Add(AutoCenterContent != defaults.AutoCenterContent, "AutoCenterContent", AutoCenterContent);
            Add(PrintSizeModeOption != defaults.PrintSizeModeOption, "PrintSizeModeOption", PrintSizeModeOption);
            Add(ScalingInPercent != defaults.ScalingInPercent, "ScalingInPercent", ScalingInPercent);
            // These three options are exported only for the attachment target and never for the
            // message.
            if (target == TaskPrint.Targets.Attachment)
            {
                Add(PrintOnlyOneAttachmentPerName != defaults.PrintOnlyOneAttachmentPerName, "PrintOnlyOneAttachmentPerName", PrintOnlyOneAttachmentPerName);
                Add(ShrinkOversizedImages != defaults.ShrinkOversizedImages, "ShrinkOversizedImages", ShrinkOversizedImages);
                Add(PrintImagesInActualSize != defaults.PrintImagesInActualSize, "PrintImagesInActualSize", PrintImagesInActualSize);
            }
            Add(Copies != defaults.Copies, "Copies", Copies);
            Add(Collate != defaults.Collate, "Collate", Collate);
            Add(Duplex != defaults.Duplex, "Duplex", Duplex);
            Add(PrintRange != defaults.PrintRange, "PrintRange", PrintRange);
            Add(PrintToFile != defaults.PrintToFile, "PrintToFile", PrintToFile);
            // string.Equals compares ordinally, so only a printer name other than "" is exported.
            Add(!string.Equals(PrinterName, defaults.PrinterName), "PrinterName", PrinterName);
            Add(Color != defaults.Color, "Color", Color);
            Add(Landscape != defaults.Landscape, "Landscape", Landscape);
            // A null Margins exports nothing. Otherwise each side is compared on its own: a left
            // margin of 50 exports "50" and leaves the other sides out.
            if (Margins != null)
            {
                Add(Margins.Left != defaults.Margins.Left, "MarginsLeft", Margins.Left);
                Add(Margins.Right != defaults.Margins.Right, "MarginsRight", Margins.Right);
                Add(Margins.Top != defaults.Margins.Top, "MarginsTop", Margins.Top);
                Add(Margins.Bottom != defaults.Margins.Bottom, "MarginsBottom", Margins.Bottom);
            }
            // A fresh instance has no paper size, so any set paper size exports all four of its
            // values.
            if (PaperSize != null)
            {
                Add(true, "PaperSizeHeight", PaperSize.Height);
                Add(true, "PaperSizePaperName", PaperSize.PaperName);
                Add(true, "PaperSizeRawKind", PaperSize.RawKind);
                Add(true, "PaperSizeWidth", PaperSize.Width);
            }
            if (PaperSource != null)
            {
                Add(true, "PaperSourceRawKind", PaperSource.RawKind);
                Add(true, "PaperSourceSourceName", PaperSource.SourceName);
            }
            if (PrinterResolution != null)
            {
                // Kind is an enum and is written as its number.
                Add(true, "PrinterResolutionKind", PrinterResolution.Kind);
                Add(true, "PrinterResolutionX", PrinterResolution.X);
                Add(true, "PrinterResolutionY", PrinterResolution.Y);
            }
            // Each member of the page range is compared with the same member of a fresh PageRange.
            if (PageRange != null)
            {
                Add(PageRange.Range != defaults.PageRange.Range, "PageRangeRange", PageRange.Range);
                Add(PageRange.FromPageRelation != defaults.PageRange.FromPageRelation, "PageRangeFromPageRelation", PageRange.FromPageRelation);
                Add(PageRange.FromPage != defaults.PageRange.FromPage, "PageRangeFromPage", PageRange.FromPage);
                Add(PageRange.ToPageRelation != defaults.PageRange.ToPageRelation, "PageRangeToPageRelation", PageRange.ToPageRelation);
                Add(PageRange.ToPage != defaults.PageRange.ToPage, "PageRangeToPage", PageRange.ToPage);
                Add(PageRange.MinNumberOfPages != defaults.PageRange.MinNumberOfPages, "PageRangeMinNumberOfPages", PageRange.MinNumberOfPages);
            }
        }
    }
}
