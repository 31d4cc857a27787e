namespace ArcGISForCad.CommonData.Rest
{
    /// <summary>
    /// Constant values for publishing to ArcGIS Server
    /// </summary>
    public static class PublishingConstants
    {
        /// <summary>
        /// default for saving ArcGIS Server FeatureServerice documents definition (old constant).
        /// </summary>
        public const string CRUD = "Create,Update,Delete,Query,Editing";

        /// <summary>
        /// the default for saving ot ArcGIS Server FeatureServer documents and updating services.
        /// </summary>
        public const string DefaultCapabilities = "Create,Update,Delete,Query,Editing,Sync";

        /// <summary>
        /// the default query formats for ArcGIS Server FeatureServices.
        /// </summary>
        public const string DefaultSupportedQueryFormats = "HTML,JSON";

        /// <summary>
        /// the default max record count for a service.
        /// </summary>
        public const int DefaultMaxRecordCount = 2000;

        /// <summary>
        /// the default max record count for a service.
        /// </summary>
        public const int DefaultStandardMaxRecordCountNoGeometry = 16000;

        /// <summary>
        /// the constant for AFA's default tag. Used to see if a service was created by AFA.
        /// </summary>
        public const string AfaDefaultTag = "ArcGIS for AutoCAD";

        /// <summary>
        /// the constant for a feature service's default MaxRecordCountFactor.
        /// </summary>
        public const int DefaultMaxRecordCountFactor = 1;

        /// <summary>
        /// For protection services support names up to 90 characters, after that and we auto-truncate
        /// </summary>
        public const int MaxNameLength = 90;

    }

}
