/*
 * Print preset settings for the message and for its attachments, each with auto-center, a size
 * mode, auto-rotate and a scaling percent. Scaling starts at 100 and the rotate and image options
 * start on. Auto-center, the size modes and IgnorePageSettings take their types' defaults, because
 * nothing initializes them.
 */
namespace CysaVik.Classes.Options
{
    public class OptionsPresets
    {
        public bool AutoCenterContentMessage { get; set; }
        public PagePrintSettings.PrintSizeModeOptions PrintSizeModeMessage { get; set; }
        public bool AutoCenterContentAttachments { get; set; }
        public PagePrintSettings.PrintSizeModeOptions PrintSizeModeAttachments { get; set; }
        public bool IgnorePageSettings { get; set; }
        public bool StopProcessingAfterApplying { get; set; } = true;
        public bool AutoRotatePagesMessage { get; set; } = true;
        public int ScalingInPercentMessage { get; set; } = 100;
        public bool AutoRotatePagesAttachments { get; set; } = true;
        public int ScalingInPercentAttachments { get; set; } = 100;
        public bool ShrinkOversizedImages { get; set; } = true;
        public bool PrintImagesInActualSize { get; set; } = true;
    }
}
