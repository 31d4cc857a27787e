namespace ArcGISForCad.Rest.Symbology
{
    /// <summary>
    /// Constants containing symbol type identifiers used in ESRI symbology REST API.
    /// </summary>
    internal static class SymbolTypeConstants
    {
        /// <summary>
        /// Type identifier for a Simple Fill Symbol.
        /// </summary>
        internal const string SimpleFillSymbol = "esriSFS";

        /// <summary>
        /// Type identifier for a Simple Line Symbol.
        /// </summary>
        internal const string SimpleLineSymbol = "esriSLS";

        /// <summary>
        /// Type identifier for a Simple Marker Symbol.
        /// </summary>
        internal const string SimpleMarkerSymbol = "esriSMS";
    }
}
