using Autodesk.AutoCAD.DatabaseServices;

namespace ArcGISForAutoCAD.FeatureLayer;

/// <summary>
/// Information retained for an AutoCAD object associated with a symbol.
/// </summary>
internal class AfaTrackedSymbol
{
    public AfaSymbolTypeEnum SymbolType { get; }
    public ObjectId AssociatedObjectId { get; }

    /// <summary>
    /// The symbol type is stored with the drawing object so the object can be handled according to
    /// how it was made.
    /// </summary>
    public AfaTrackedSymbol(AfaSymbolTypeEnum symbolType, ObjectId associatedObjectId)
    {
        SymbolType = symbolType;
        AssociatedObjectId = associatedObjectId;
    }
}
