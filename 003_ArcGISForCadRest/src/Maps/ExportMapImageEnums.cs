namespace ArcGISForCad.Rest.Maps
{
    /// <summary>
    /// The supported image export formats.
    /// </summary>
    public enum ExportMapImageFormat
    {
        /// <summary>
        /// The PNG image format.
        /// </summary>
        Png,

        /// <summary>
        /// The PNG8 image format.
        /// </summary>
        Png8,

        /// <summary>
        /// The PNG24 image format.
        /// </summary>
        Png24,

        /// <summary>
        /// The PNG32 image format.
        /// </summary>
        Png32,

        /// <summary>
        /// The JPG image format.
        /// </summary>
        Jpg,

        /// <summary>
        /// The PDF image format.
        /// </summary>
        Pdf,

        /// <summary>
        /// The BMP image format.
        /// </summary>
        Bmp,

        /// <summary>
        /// The GIF image format.
        /// </summary>
        Gif,

        /// <summary>
        /// The SVG image format.
        /// </summary>
        Svg
    }

    /// <summary>
    /// The modes for controlling visible layers.
    /// </summary>
    public enum ExportMapLayersMode
    {
        /// <summary>
        /// Show the layers listed in the "layers" parameter and the top level layer.
        /// </summary>
        Show,

        /// <summary>
        /// Hide the layers listed in the "layers" parameter.
        /// </summary>
        Hide,

        /// <summary>
        /// Show only the layers specified in the "layers" parameter.
        /// </summary>
        Include,

        /// <summary>
        /// Show all layers except those specified in the "layers" parameter.
        /// </summary>
        Exclude
    }

    /// <summary>
    /// The supported response formats.
    /// </summary>
    public enum ExportMapResponseFormat
    {
        /// <summary>
        /// Simple HTML page.
        /// </summary>
        Html,

        /// <summary>
        /// JSON object.
        /// </summary>
        Json,

        /// <summary>
        /// Image file.
        /// </summary>
        Image,

        /// <summary>
        /// KMZ file (compressed file containing kml and associated images in a single directory structure.
        /// </summary>
        Kmz,

        /// <summary>
        /// Image as base64 text.
        /// </summary>
        Base64
    }
}
