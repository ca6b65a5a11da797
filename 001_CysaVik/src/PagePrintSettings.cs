using System.Drawing.Printing;

namespace CysaVik
{
    /// <summary>
    /// The printer and page setup that a profile prints the message or its attachments with.
    /// </summary>
    public class PagePrintSettings
    {
        public enum AutoRotateOptions
        {
            UseDefault,
            DoNotRotate,
            DoAutoRotate
        }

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
        public Margins Margins { get; set; } = new Margins(100, 100, 100, 100);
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
    }
}
