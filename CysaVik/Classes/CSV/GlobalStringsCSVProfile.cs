/*
 * Holds fixed German message texts for the profile CSV import as internal constants: sentences for
 * validation and read failures, plus a few short labels. Because they are const, each value is
 * copied into the calling code when it is compiled, so a changed text only takes effect once the
 * callers in this assembly are rebuilt.
 */
namespace CysaVik.Classes.CSV
{
    /// <summary>
    /// Messages of the profile CSV import that SharedGlobalStrings does not hold.
    /// </summary>
    internal static class GlobalStringsCSVProfile
    {
        internal const string BasisverzeichnisDarfKeinePlatzhalter = "Das Basisverzeichnis darf keine Platzhalter enthalten.";
        internal const string DateinameDarfNichtLeerSein = "Der Dateiname darf nicht leer sein.";
        internal const string DieListeDerBenachrichtigungsempfängerDarf = "Die Liste der Benachrichtigungsempfänger darf nicht leer sein.";
        internal const string DieListeDerÜberwachten = "Die Liste der überwachten Ordner darf nicht leer sein.";
        /// <summary>
        /// This entry and the two Nachricht entries below are bare noun labels, not sentences, and
        /// end without a period.
        /// </summary>
        internal const string EmailPfad = "E-Mail-Pfad";
        internal const string FehlerBeimLesenDerCsvDatei = "Fehler beim Lesen der CSV-Datei";
        internal const string Nachrichtenkopf = "Nachrichtenkopf";
        internal const string Nachrichtentext = "Nachrichtentext";
        internal const string NeuerEmailOrdnerDarfNichtLeerSein = "Der neue E-Mail-Ordner darf nicht leer sein.";
        internal const string RegexUndEinfacherText = "Regex und einfacher Text dürfen nicht gemischt werden.";
        internal const string VerzeichnisDarfNichtLeerSein = "Das Verzeichnis darf nicht leer sein.";
        internal const string ZipAuslagerungNurWenn = "Die Auslagerung entpackter ZIP-Anhänge ist nur möglich, wenn das ZIP-Archiv selbst gespeichert wird.";
    }
}
