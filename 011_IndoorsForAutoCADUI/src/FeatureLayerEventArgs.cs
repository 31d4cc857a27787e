/*
 * Carries the result of a feature layer save from FeatureLayerEditorViewModel to its listeners:
 * the new and old names, the tab that opened the editor, whether the layer is new, and its
 * geometry type. All values are set once in the constructor.
 */
namespace IndoorsForAutoCAD.UI
{
  using System;
  using Common;

  public class FeatureLayerEventArgs : EventArgs
  {
    public string OldFeatureLayerName { get; private set; }
    public string FeatureLayerName { get; private set; }
    public string ParentTab { get; private set; }
    public bool IsNew { get; private set; }
    public GeometryType GeometryType { get; private set; }

    public FeatureLayerEventArgs(string layerName, string oldLayerName, string parentTabName, bool isNew, GeometryType geometryType)
    {
      FeatureLayerName = layerName;
      OldFeatureLayerName = oldLayerName;
      ParentTab = parentTabName;
      IsNew = isNew;
      GeometryType = geometryType;
    }
  }
}
