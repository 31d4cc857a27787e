/*
 * Imports a layer configuration from another drawing or template. The user picks a DWG or DWT
 * file. It is read into a side database, the configuration JSON is taken from that database's
 * named objects dictionary, and the JSON is parsed. If no configuration can be found, the file
 * dialog opens again. Existing feature layers that share the configured unit boundary, name or
 * use-type layer names are renamed with a prefix, and then the schema is imported from the file.
 * Success is reported only when that import returns true.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using IndoorsForAutoCAD.Common;
using IndoorsForAutoCAD.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace IndoorsForAutoCAD
{
  public class ImportConfigurationCommand {
    [CommandMethod(CommandHelper.CommandGroupName, "ESRI_INDOORS_ImportConfiguration", CommandFlags.Modal | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public void ImportConfiguration() {
      try {
        var document = Active.Document;

        // no openfile databases - database null or cannot be accessed.
        if (document?.Database == null)
          return;

        // Import returns false after a cancel, after an open failure or after a failed schema
        // import. Nothing is reported here in those cases.
        if (Import())
        {
          MessageBox.Show(Strings.ImportConfiguration_Success, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
          Active.Editor.WriteMessage(Environment.NewLine + string.Format(Strings.ImportConfiguration_Success_Commandline, Strings.ApplicationName));
        }
      }
      catch (System.Exception e)
      {
        MessageBox.Show(Strings.UnexpectedError + e.Message + Environment.NewLine + e.StackTrace, Strings.ApplicationName);
      }

    }

    private bool Import()
    {
      string filePath = FolderFileUtilities.OpenFileDialogDwgDwt(string.Format(Strings.ImportConfiguration_WindowTitle, Strings.ApplicationName));
      // An empty path means the dialog was cancelled. This is how the user leaves the retry loop
      // below.
      if (string.IsNullOrEmpty(filePath))
        return false;

      // An empty database that is not tied to a document, which ReadDwgFile then fills from the
      // chosen file.
      var database = new Database(false, true);

      try
      {
        // Opens read-only while letting other processes keep the file open, allows code page
        // conversion and passes an empty password.
        database.ReadDwgFile(filePath, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
      }
      catch (System.Exception e)
      {
        MessageBox.Show(Strings.ImportConfiguration_CannotOpenFile + Environment.NewLine + e.Message, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
        // Disposed here because this early return skips the Dispose call further down.
        database.Dispose();
        return false;
      }

      string json = null;
      using (var tr = database.TransactionManager.StartTransaction())
      {
        try
        {
          DBDictionary dict = (DBDictionary)tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
          json = LayerConfiguration.GetConfigurationJSONFromNamedObjectDictionary(dict, tr);
        }
        catch (System.Exception e)
        {
          MessageBox.Show(Strings.ImportConfiguration_Error + Environment.NewLine + e.Message, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
          // Commit runs in finally, so the transaction ends the same way whether or not reading
          // the dictionary failed. Objects were only opened for read.
          tr.Commit();
        }
      }
      // The JSON is already held in a string, so the side database can be released before parsing.
      database.Dispose();

      if (string.IsNullOrEmpty(json))
      {
        MessageBox.Show(Strings.ImportConfiguration_NoConfigurationFound, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
        // Retries by calling itself, which reopens the file dialog. Each rejected file adds one
        // call until the user picks a usable file or cancels.
        return Import();
      }

      // A null result means the JSON did not yield a configuration, and this is handled the same
      // way as finding no JSON.
      var c = LayerConfiguration.LoadLayerConfiguration(json);
      if (c == null)
      {
        MessageBox.Show(Strings.ImportConfiguration_NoConfigurationFound, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
        return Import();
      }

      Active.Editor.WriteMessage(Environment.NewLine + string.Format(Strings.ImportConfiguration_Start_Commandline, Strings.ApplicationName) + Environment.NewLine);
      WindowUtilities.DoEvents(5);

      // The LINQ Contains overload with a comparer scans the set item by item, so the set's own
      // hashing is not used here. With OrdinalIgnoreCase, an existing "units" layer matches a
      // configured "UNITS".
      var layerNames = new HashSet<string>(ArcGISForAutoCADAPIFactory.Instance.GetDocumentFeatureLayerNames());
      if (layerNames.Contains(c.UnitBoundaryLayer, StringComparer.OrdinalIgnoreCase))
      {
        // The existing layer keeps its content under the prefixed name, so the configured name is
        // free when ImportSchema runs.
        ArcGISForAutoCADAPIFactory.Instance.RenameDocumentFeatureLayer(c.UnitBoundaryLayer, Strings.ImportConfiguration_OldPrefix + c.UnitBoundaryLayer);
      }

      if (layerNames.Contains(c.UnitNameLayer, StringComparer.OrdinalIgnoreCase))
      {
        ArcGISForAutoCADAPIFactory.Instance.RenameDocumentFeatureLayer(c.UnitNameLayer, Strings.ImportConfiguration_OldPrefix + c.UnitNameLayer);
      }

      if (layerNames.Contains(c.UnitUseTypeLayer, StringComparer.OrdinalIgnoreCase))
      {
        ArcGISForAutoCADAPIFactory.Instance.RenameDocumentFeatureLayer(c.UnitUseTypeLayer, Strings.ImportConfiguration_OldPrefix + c.UnitUseTypeLayer);
      }

      // Blocks on the async import until it finishes. GetAwaiter().GetResult() rethrows the
      // original exception, so it reaches the catch in ImportConfiguration without being wrapped.
      return ArcGISForAutoCADAPIFactory.Instance.ImportSchema(filePath).GetAwaiter().GetResult();
    }
  }
}
