/*
 * Holds the result for one processed email, namely whether its linked files exist, any error text
 * and missing path, plus the folder, received time and subject used for sorting.
 */
using System;

namespace CysaVik.LinkFiles
{
    public class LinkEditingStatusInfo
    {
        public bool AllFilesExist { get; set; }
        public string ErrorMsg { get; set; }
        public string PathOfMissingFile { get; set; }

        public string EmailFolder { get; set; }
        public DateTime ReceivedTime { get; set; }
        public string Subject { get; set; }
    }
}
