namespace ArcGISForCad.Layers.FeatureLayers
{
    public enum FieldType
    {
        Text,
        Short,
        Integer,
        Float,
        Double,
        DateTime,
        GUID
    }

    public enum GeometryType
    {
        Unknown,
        Point,
        Polyline,
        Polygon,
        MultiPatch,
        Annotation,
        Dimension
    }

    public enum DomainType
    {
        CodedValue,
        Range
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
        AfcViewDisconnectingStates = NoEdit
    }
}
