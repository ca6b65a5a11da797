/*
 * Assorted processing options. UnwantedSubjectPrefixes defaults to "Re: " with prefix removal off,
 * and UnwantedRecipientAdresses is empty with ignoring off. LinkDelegationTask gets its enum's
 * zero value, because nothing initializes it.
 */
namespace CysaVik.Classes.Options
{
    public class OptionsOther
    {
        public bool CheckOutlookBitness { get; set; } = true;
        public string UnwantedSubjectPrefixes { get; set; } = "Re: ";
        public bool RemovePrefixesOfSubjectsUsedForFolderNames { get; set; } = false;
        public bool ReplaceNonAlphaNumericsInProperties { get; set; } = false;
        public bool IgnoreRecipientAdresses { get; set; } = false;
        public string UnwantedRecipientAdresses { get; set; } = "";
        public bool ShowPrintOnlyOneAttachmentPerName { get; set; } = false;
        public LinkDelegation.Tasks LinkDelegationTask { get; set; }
        public bool UpdateTrustedLocations { get; set; } = true;
    }
}
