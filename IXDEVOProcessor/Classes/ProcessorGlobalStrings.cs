namespace IXDEVOProcessor.Classes
{
    /// <summary>
    /// Messages of the processor that SharedGlobalStrings does not hold.
    /// </summary>
    internal static class ProcessorGlobalStrings
    {
        internal const string DateiinhaltKonnteNichtGelesenWerden = "Dateiinhalt konnte nicht gelesen werden";
    }
}
