namespace IndoorsForAutoCAD.Common
{
    /// <summary>
    /// Geometry of a feature layer, under the names the feature-layer service gives them. The unit
    /// name settings call point (block) layers multipoint and annotation (text) layers text box.
    /// </summary>
    public enum GeometryType
    {
        Point,
        Polyline,
        Polygon,
        Annotation,
        MultiPatch,
        Esri_Geometry_Mutipoint = Point,
        Esri_Geometry_TextBox = Annotation
    }
}
