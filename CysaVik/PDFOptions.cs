/*
 * Holds the PDF page and embedding settings of a profile, with a paper size that starts from the
 * default printer's paper. The static constructor reads the printer's paper kind once per process.
 * Each instance constructor maps that paper kind to a Word paper size, so every fresh instance
 * starts with the same values. AddValuesForCSVExport compares against such a fresh instance. The
 * static list and name methods supply the choices and display texts for paper size, orientation
 * and encryption.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;

namespace CysaVik
{
    public class PDFOptions
    {
        /// <summary>
        /// Word paper size used as a marker value rather than a page format; GetPaperSizeName shows
        /// it as SharedGlobalStrings.Standard and it heads the list from GetAvailablePaperSizes.
        /// </summary>
        public const WdPaperSize cDefaultPaperSize = WdPaperSize.wdPaperEnvelopePersonal;

        /// <summary>
        /// The default paper size stands for "as Word has it": the profile sets no paper size.
        /// </summary>
        public static class PaperSizes
        {
            public const int IgnoreProfile = (int)cDefaultPaperSize;
        }

        /// <summary>
        /// Exported to CSV as its integer value, so the numbers 0 and 1 are what appear in exported
        /// data.
        /// </summary>
        public enum Encryptions
        {
            RetainEncryption = 0,
            WithoutEncryption = 1
        }

        public int Orientation { get; set; } = (int)WdOrientation.wdOrientPortrait;
        /// <summary>
        /// Every path of the instance constructor assigns PaperSize, so this initial A4 is always
        /// replaced.
        /// </summary>
        public int PaperSize { get; set; } = (int)WdPaperSize.wdPaperA4;

        public Encryptions EmailEncryption { get; set; } = Encryptions.WithoutEncryption;
        public Encryptions EmbeddedEmailEncryption { get; set; } = Encryptions.WithoutEncryption;

        public bool EmbedEmail { get; set; }
        public bool EmbedEmbeddedEmails { get; set; }
        public bool EmbedAttachments { get; set; }

        /// <summary>
        /// Paper kind of the default printer, read once in the static constructor and shared by all
        /// instances.
        /// </summary>
        private static PaperKind _paperKind;
        static PDFOptions()
        {
            _paperKind = PaperKind.A4;

            // Creating a PrintDocument or reading its default page settings can throw; the error
            // is logged and A4 stays in place.
            try
            {
                PrintDocument printDocument = new PrintDocument();
                _paperKind = printDocument.DefaultPageSettings.PaperSize.Kind;
            }
            catch (Exception err)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(err));
            }
        }

        public PDFOptions()
        {
            // Only Letter and Legal map to their Word sizes; every other printer paper kind
            // becomes A4. Example: a default printer using Legal gives PaperSize wdPaperLegal.
            switch (_paperKind)
            {
                case PaperKind.Letter:
                    PaperSize = (int)WdPaperSize.wdPaperLetter;
                    break;
                case PaperKind.Legal:
                    PaperSize = (int)WdPaperSize.wdPaperLegal;
                    break;
                default:
                    PaperSize = (int)WdPaperSize.wdPaperA4;
                    break;

            }
        }

        /// <summary>
        /// Paper size and orientation are written as Word enum integers and encryptions as 0 or 1.
        /// Because the baseline paper size comes from the default printer, the same settings can
        /// export PaperSize on one machine and omit it on another. dictValues must not already hold
        /// any of these keys, since Dictionary.Add throws on a duplicate key.
        /// </summary>
        public void AddValuesForCSVExport(Dictionary<Classes.CSV.ColumnInfo.ProfileProperties, string> dictValues)
        {
            // Only values that differ from a fresh instance are exported; flags as "1"/"0".
            var defaults = new PDFOptions();
            if (PaperSize != defaults.PaperSize)
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.TaskSaveEmailsPDFPaperSize, PaperSize.ToString());
            if (Orientation != defaults.Orientation)
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.TaskSaveEmailsPDFOrientation, Orientation.ToString());
            if (EmbedEmail != defaults.EmbedEmail)
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.TaskSaveEmailsPDFEmbedEmail, Classes.CSV.Importer.GetBoolAsString(EmbedEmail));
            if (EmailEncryption != defaults.EmailEncryption)
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.TaskSaveEmailsPDFEmailEncryption, ((int)EmailEncryption).ToString());
            if (EmbedEmbeddedEmails != defaults.EmbedEmbeddedEmails)
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.TaskSaveEmailsPDFEmbedEmbeddedEmails, Classes.CSV.Importer.GetBoolAsString(EmbedEmbeddedEmails));
            if (EmbeddedEmailEncryption != defaults.EmbeddedEmailEncryption)
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.TaskSaveEmailsPDFEmbeddedEmailEncryption, ((int)EmbeddedEmailEncryption).ToString());
            if (EmbedAttachments != defaults.EmbedAttachments)
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.TaskSaveEmailsPDFEmbedAttachments, Classes.CSV.Importer.GetBoolAsString(EmbedAttachments));
        }

        /// <summary>
        /// Returns a new list on each call, with the marker size first; GetPaperSizeName has a case
        /// for each of these seven values.
        /// </summary>
        public static List<int> GetAvailablePaperSizes()
        {
            return new List<int>
            {
                (int)WdPaperSize.wdPaperEnvelopePersonal,
                (int)WdPaperSize.wdPaperA3,
                (int)WdPaperSize.wdPaperA4,
                (int)WdPaperSize.wdPaperLegal,
                (int)WdPaperSize.wdPaperLedger,
                (int)WdPaperSize.wdPaperLetter,
                (int)WdPaperSize.wdPaperTabloid,
            };
        }

        /// <summary>
        /// Names are built from the enum name with its wdPaper prefix removed, e.g. wdPaperLetter
        /// becomes Letter; any value outside the seven listed ones returns an empty string.
        /// </summary>
        public static string GetPaperSizeName(int paperSize)
        {
            switch ((WdPaperSize)paperSize)
            {
                case WdPaperSize.wdPaperEnvelopePersonal:
                    return SharedGlobalStrings.Standard;

                case WdPaperSize.wdPaperA3:
                    return WdPaperSize.wdPaperA3.ToString().Replace("wdPaper", "");
                case WdPaperSize.wdPaperA4:
                    return WdPaperSize.wdPaperA4.ToString().Replace("wdPaper", "");
                case WdPaperSize.wdPaperLegal:
                    return WdPaperSize.wdPaperLegal.ToString().Replace("wdPaper", "");
                case WdPaperSize.wdPaperLedger:
                    return WdPaperSize.wdPaperLedger.ToString().Replace("wdPaper", "");
                case WdPaperSize.wdPaperLetter:
                    return WdPaperSize.wdPaperLetter.ToString().Replace("wdPaper", "");
                case WdPaperSize.wdPaperTabloid:
                    return WdPaperSize.wdPaperTabloid.ToString().Replace("wdPaper", "");

                default:
                    return "";
            }
        }

        /// <summary>
        /// Portrait comes first, matching the orientation that new instances start with.
        /// </summary>
        public static List<int> GetAvailableOrientations()
        {
            return new List<int>
            {
                (int)WdOrientation.wdOrientPortrait,
                (int)WdOrientation.wdOrientLandscape,
            };
        }

        /// <summary>
        /// Returns an empty string for any value other than portrait or landscape.
        /// </summary>
        public static string GetOrientationName(int orientation)
        {
            switch ((WdOrientation)orientation)
            {
                case WdOrientation.wdOrientPortrait:
                    return SharedGlobalStrings.Hochformat;
                case WdOrientation.wdOrientLandscape:
                    return SharedGlobalStrings.Querformat;

                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns an empty string for any value outside the two defined members.
        /// </summary>
        public static string GetEncryptionName(Encryptions encryption)
        {
            switch (encryption)
            {
                case Encryptions.RetainEncryption:
                    return SharedGlobalStrings.DigitaleSignaturBeibehalten;
                case Encryptions.WithoutEncryption:
                    return SharedGlobalStrings.OhneDigitaleSignaturEinbetten;

                default:
                    return "";
            }
        }
    }
}
