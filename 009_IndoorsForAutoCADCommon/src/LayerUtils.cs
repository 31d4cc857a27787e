/*
 * Lists layer names of the active drawing in two ways. One reads the application's layer binding
 * collection, drops the Indoors layer and every name with a fixed prefix in any case, then sorts
 * the rest. The other walks the layer table in an open-close transaction, keeping unfrozen layers
 * and optionally skipping those that are off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace IndoorsForAutoCAD.Common;

public static class LayerUtils
{
  public static List<string> GetAllLayerNames()
  {
    var layerNames = Autodesk.AutoCAD.ApplicationServices.Application.UIBindings.Collections.Layers.Select(item => ((Autodesk.AutoCAD.Windows.Data.INamedValue)item).Name).ToList();
    if (layerNames.Contains(LayerConfiguration.IndoorsLayerName))
    {
      // Only an exact-case match is removed here, whereas the prefix filter below ignores case.
      layerNames.Remove(LayerConfiguration.IndoorsLayerName);
    }
    layerNames.RemoveAll(lyr => lyr.StartsWith("ESRI_", StringComparison.OrdinalIgnoreCase));
    layerNames.Sort();
    return layerNames;
  }

  /// <summary>
  /// Retrieves names of layers that are not frozen.
  /// </summary>
  public static List<string> GetAllLayerNames(bool excludeOffLayers = false)
  {
    List<string> list = new List<string>();
    Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
    if (mdiActiveDocument == null)
      return list;
    Database database = mdiActiveDocument.Database;
    if (database == null)
      return list;
    using Transaction transaction = database.TransactionManager.StartOpenCloseTransaction();
    foreach (ObjectId layerTableRecordId in (SymbolTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable)
    {
      var ltr = transaction.GetObject(layerTableRecordId, OpenMode.ForRead) as LayerTableRecord;
      if (!ltr.IsFrozen)
        if (!excludeOffLayers || !ltr.IsOff)
          list.Add(ltr.Name);
    }

    return list;
  }
}
