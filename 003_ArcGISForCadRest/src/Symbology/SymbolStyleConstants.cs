namespace ArcGISForCad.Rest.Symbology
{
    /// <summary>
    /// Constants defining the style of a symbol.
    /// </summary>
    internal static class SymbolStyleConstants
    {
        #region Marker style constants

        /// <summary>
        /// Defines the Simple Marker symbol as a circle.
        /// </summary>
        internal const string SMS_Circle = "esriSMSCircle";

        #endregion

        #region Line style constants

        /// <summary>
        /// Defines the line style as a solid line.
        /// </summary>
        internal const string SLS_Solid = "esriSLSSolid";

        #endregion

        #region Fill style constants

        /// <summary>
        /// Defines the fill style as a solid color fill.
        /// </summary>
        internal const string SFS_Solid = "esriSFSSolid";

        #endregion
    }
}
