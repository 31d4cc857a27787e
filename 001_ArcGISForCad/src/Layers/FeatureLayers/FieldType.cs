namespace ArcGISForCad.Layers.FeatureLayers
{
    /// <summary>
    /// Text, Double, Short and Integer carry the DXF group code that the drawing stores their values under.
    /// The other names are the same types as the callers name them. Members stand in value order with each
    /// type's own name first, which is the name ToString gives.
    /// </summary>
    public enum FieldType
    {
        Text = 1, String = Text, StringType = Text, ID = Text,
        Double = 40,
        Short = 70, SmallInteger = Short,
        Integer = 90, Int32 = Integer,
        Float = 100, Single = Float,
        DateTime, Date = DateTime,
        GUID, Guid = GUID, GlobalID = GUID, GlobalId = GUID,
        Int16, Int64, Long = Int64, BigInteger = Int64,
        OID, Oid = OID, Byte, Blob, Raster, Xml, Geometry, Null
    }

    /// <summary>Members stand in value order with each type's own name first, which is the name ToString gives.</summary>
    public enum GeometryType
    {
        Unknown, UnknownGeometry = Unknown,
        Point, PointGeometry = Point,
        Polyline, Line = Polyline, PolylineGeometry = Polyline,
        Polygon, PolygonGeometry = Polygon,
        MultiPatch, Multipatch = MultiPatch,
        Annotation,
        Dimension,
        Multiline, Breaklines, Raster, NoGeometry
    }

    public enum DomainType
    {
        CodedValue,
        Range,
        InheritedDomain
    }

    /// <summary>
    /// The edits a layer allows; FullEdit is adding, updating and deleting together.
    /// </summary>
    [System.Flags]
    public enum EditCapabilities
    {
        NoEdit = 0,
        CanAdd = 1,
        CanUpdate = 2,
        CanDelete = 4,
        FullEdit = CanAdd | CanUpdate | CanDelete,
        AfcEditDisconnectingStates = FullEdit,
        AfcViewDisconnectingStates = NoEdit,
        // The drawing side's names: Insert, Update and Query together are full editing.
        None = NoEdit, Insert = CanAdd, Update = CanUpdate, Query = CanDelete, All = FullEdit
    }
}
