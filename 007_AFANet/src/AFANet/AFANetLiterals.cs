/*
 * Holds the names used to find the ArcGIS add-in assembly and its API type by reflection, and the
 * method names each wrapper call looks up on that type.
 */
namespace AFANet
{
    #region private class

    internal static class AFANetLiterals
    {
        /// <summary>
        /// Passed to Assembly.GetType, so it must be the exact namespace-qualified name.
        /// </summary>
        internal const string AfaApiAssemblyTypeName = "ArcGISForAutoCAD.API.AfaApi";
        /// <summary>
        /// Assembly names are matched ignoring case; this one is searched first.
        /// </summary>
        internal const string AfaAssemblyName = "ArcGISForAutoCADA";
        /// <summary>
        /// Searched only when no assembly with the name above is loaded.
        /// </summary>
        internal const string AfCivilAssemblyName = "ArcGISforCivil";
        /// <summary>
        /// Each endpoint value must equal a public method name on the API type, because GetMethod
        /// looks it up by that exact name.
        /// </summary>
        internal const string EsriAttributesDeleteEndpointName = "EsriAttributesDelete";
        internal const string EsriAttributesGetEndpointName = "EsriAttributesGet";
        internal const string EsriAttributesSetEndpointName = "EsriAttributesSet";
        internal const string EsriDocFeatureLayerAddEndpointName = "EsriDocFeatureLayerAdd";
        internal const string EsriDocFeatureLayerNamesApiEndpointName = "EsriDocFeatureLayerNames";
        internal const string EsriFeatureLayerNamesApiEndpointName = "EsriFeatureLayerNames";
        internal const string EsriWebFeatureLayerNamesApiEndpointName = "EsriWebFeatureLayerNames";
        internal const string EsriDocFeatureLayerGetQueryApiEndpointName = "EsriDocFeatureLayerGetQuery";
        internal const string EsriDocFeatureLayerSetQueryApiEndpointName = "EsriDocFeatureLayerSetQuery";
        internal const string EsriDocFeatureLayerRenameApiEndpointName = "EsriDocFeatureLayerRename";
        internal const string EsriFeatureLayerGetApiEndpointName = "EsriFeatureLayerGet";
        internal const string EsriFeatureLayerSelectApiEndpointName = "EsriFeatureLayerSelect";
        internal const string EsriFeatureLayerSelectSpecialApiEndpointName = "EsriFeatureLayerSelectSpecial";
        internal const string EsriImportSchemaAsync = "EsriImportSchemaAsync";
    }

    #endregion private class
}
