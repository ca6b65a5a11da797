/*
 * Outlook access settings. The constructor turns off Redemption, the own instance and auto mode,
 * and sets the auto-mode send/receive interval to 15.
 */
namespace CysaVik.Classes.Options
{
    public class OptionsOutlook
    {
        public bool UseRedemption { get; set; }
        public bool UseOwnOutlookInstance { get; set; }
        public bool UseAutoModus { get; set; }
        public int AutoModusSendReceiveInterval { get; set; }

        public OptionsOutlook()
        {
            UseRedemption = false;
            UseOwnOutlookInstance = false;
            UseAutoModus = false;
            AutoModusSendReceiveInterval = 15;
        }
    }
}
