/*
 * Registers AutoCAD test and diagnostic commands in the "AFA" group, each sharing the same flags:
 * modal, pick-first aware, no paper space, no history, no undo marker, and not available in the
 * block editor. Some commands flip process-wide switches (simulated server failure, save on sync,
 * debug document version, network state, language) that stay in effect after the command returns.
 * Others inspect the drawing inside their own transaction: named-object-dictionary keys, tracked
 * feature records, and the visibility of layers whose names start with ESRI_. Private helpers
 * support two commands: GetGeometry and DrawGeometry convert a picked entity and back for
 * TestGeometry, and GetTextLocation, GetTextValue and BuildPolygon turn annotation text into
 * labelled polygon features for CreateBoundaries.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ArcGISForAutoCAD.Common;
using System.Linq;
using System.Reflection;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.Services;
using ArcGISForCad;
using ArcGISForCad.App;
using ArcGISForCad.CommonData;
using ArcGISForCad.Document;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace ArcGISForAutoCAD.TestCommands
{
    /// <summary>
    /// Holds no fields, so every command works only through Active, AfcSession and static members
    /// of other types; nothing carries over between commands inside this class.
    /// </summary>
    public class TestCommands
    {
        /// <summary>
        /// Lists assemblies loaded into the current AppDomain whose full name contains any of three
        /// substrings, writing a separator, the full name and the file location for each match.
        /// </summary>
        [CommandMethod("AFA", "esri_listAssemblies", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                        | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                        | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void AssembliesLoaded()
        {
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) 
                {
                    string fullname = assembly.FullName;
                    // String.Contains here is ordinal and case-sensitive, so an assembly name
                    // containing "gis" in lower case is not listed; an assembly such as
                    // ArcGISForCad.Core matches on "GIS".
                    if (fullname.Contains("GIS") || fullname.Contains("Newtonsoft") ||fullname.Contains("Behaviors"))
                    {
                        string location = assembly.Location;
                        CommandLineMessageService.WriteMessage("==================");
                        CommandLineMessageService.WriteMessage(fullname);
                        CommandLineMessageService.WriteMessage(location);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception stops the listing at that point and only its message is written;
                // assemblies already printed stay on the command line.
                CommandLineMessageService.WriteMessage(ex.Message);
            }
        }

        /// <summary>
        /// Adds a placeholder portal entry to the session's portal manager, at most once per
        /// manager.
        /// </summary>
        [CommandMethod("AFA", "ESRI_TestAddFakePortal", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                           | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                           | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void AddAFakePortal()
        {
            var fakeUrl = new Uri("http://portal.example");
            // Uri equality compares by value, so the Uri built in the AddPortal call below matches
            // fakeUrl on a later run, and the command returns without adding a duplicate.
            if (AfcSession.PortalManager.ContainsPortal(fakeUrl))
            {
                return;
            }

            AfcSession.PortalManager.AddPortal(new Uri("http://portal.example"), "A Fake Portal");
        }


        [CommandMethod("AFA", "ESRI_TestNetworkDisconnect", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                               | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                               | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void ChangeConnectionState()
        {
            // The yes/no answer goes straight to the network monitor, so running the command again
            // with the other answer reverses the forced state.
            var disconnect = CommandHelper.PromptTrueFalse("Appear disconnected? ");
            Active.Session.NetworkMonitor.ForceChangeOfConnection(disconnect);
        }

        [CommandMethod("AFA", "ESRI_TestChangeLanguage", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                            | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                            | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void ChangeLanguageCommand()
        {
            // Disposing the helper at the end of the block releases whatever the prompt set up,
            // including when the prompt throws.
            using (CommandHelper cm = new CommandHelper())
            {
                // Every member of the Language enum is offered as a keyword, so adding an enum
                // member adds a choice here with no other change.
                var result = cm.PromptKeyword(ArcGISForCad.Resources.Localization.Strings.SessionCommand_SelectLanguage,
                    Enum.GetValues(typeof(ArcGISForCad.Resources.Localization.Language))
                        .Cast<ArcGISForCad.Resources.Localization.Language>());
                // The keyword chosen from the Language enum values is assigned directly to the
                // setting, and the session's strings follow its culture.
                Active.Session.AppSettings.Language = result;
                // The enum member name is used as a culture name, so it must be one CultureInfo
                // accepts; if the constructor throws, the Language setting above has already been
                // changed.
                Active.Session.SetCulture(new System.Globalization.CultureInfo(result.ToString()));
            }
        }


        [CommandMethod("AFA", "ESRI_TestFakeServerFail", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                            | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                            | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void CreateSyncFailure()
        {
            // A static switch on the service, so it affects every document in the process; nothing
            // in this class sets it back to false.
            AfaFeatureLayerService.SimulateServerFailure = true;
        }

        [CommandMethod("AFA", "Esri_TestHelp", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                  | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                  | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void LaunchLocalHelp()
        {
            try
            {
                // Starts whatever the session's HelpPath points to; any exception from the start
                // is discarded, so a bad path ends the command with no message.
                ArcGISForCad.Common.SystemProcess.Start(AfcSession.CurrentSession.HelpPath);
            }
            catch(System.Exception)
            {
            }
        }

        [CommandMethod("AFA", "Esri_TestPurgeAttributes", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                             | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                             | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void TestPurgeAttributes()
        {
            try
            {
                // The helper is only disposed here; its using block scopes the selection and
                // purge.
                using (var helper = new CommandHelper())
                {
                    // Pick the thing you want to purge
                    var objectIds =
                        Active.Editor.GetCurrentSelectionWithoutFilter(out var status).ToArray();
                    // A cancelled selection and an empty one are treated alike: the no-features
                    // message is written and nothing is purged.
                    if (status != PromptStatus.OK || !objectIds.Any())
                    {
                        CommandLineMessageService.WriteMessage(ArcGISForCad.Resources.Localization.Strings.FeatureLayerCommand_NoFeaturesFound);
                        return;
                    }

                    // The array is copied into a List because the purge call takes a list; every
                    // selected id is passed, whatever layer or feature it belongs to.
                    EntityUtilities.PurgeEsriAttributes(Active.AfaDoc, objectIds.ToList());
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are routed to the debug message writer, so details appear only where
                // that writer shows them.
                CommandLineMessageService.WriteExceptionDebugMessage(ex);
            }
        }


        [CommandMethod("AFA", "esri_testDeleteCredentialCache", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                                   | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                                   | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void DeleteCredentialCache()
        {
            // Clears every cached credential through the static manager; later portal access must
            // sign in again.
            ArcGISForCad.Authentication.CredentialCacheManager.RemoveAllCredentials();
        }

        [CommandMethod("AFA", "Esri_TestDisableSaveOnSync", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                                | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                                | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void DisableSaveOnSync()
        {
            // Static flag shared by all documents; EnableSaveOnSync below is the command that
            // clears it.
            AfaDocument.DisableSave = true;
        }

        [CommandMethod("AFA", "Esri_TestEnableSaveOnSync", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                               | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                               | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void EnableSaveOnSync()
        {
            AfaDocument.DisableSave = false;
        }

        [CommandMethod("AFA", "Esri_TestDocVersion", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                        | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                        | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void UseDebugDocVersion()
        {
            // The yes/no answer is passed directly, so "no" switches the document back from the
            // debug version.
            AfaDocument.SetDebugDocVersion(CommandHelper.PromptTrueFalse("Use debug version?"));
        }


        /// <summary>
        /// Accepts only Multipart geometry and converts it back to AutoCAD entities, treating a
        /// Polygon as closed. It appends to model space only when the conversion yields exactly one
        /// entity; zero or several entities return false and nothing is added to the database.
        /// </summary>
        private bool DrawGeometry(Geometry geometry, Database database, Transaction transaction)
        {
            if (!(geometry is Multipart multipart)) { return false; }

            var modelSpace = database.GetModelSpace(transaction);
            var entities = multipart.ToAutoCadGeometry(multipart is Polygon);
            switch (entities.Count)
            {
                case 0:
                    return false;
                case 1:
                    modelSpace.AppendEntity(entities[0]);
                    // Registering the new entity with the transaction is what makes it persist
                    // when the caller commits; the caller owns the commit.
                    transaction.AddNewlyCreatedDBObject(entities[0], true);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Opens the object for read and converts it to an Afc geometry, or returns null for any
        /// object that is neither an Entity nor a Group.
        /// </summary>
        public Geometry GetGeometry(ObjectId acadObjectId, string wkt, Transaction transaction)
        {
            var obj = transaction.GetObject(acadObjectId, OpenMode.ForRead);

            Geometry afaGeometry = null;
            // A Group is not an Entity, so at most one of these two conversions runs; any other
            // object type returns null. A closed curve converts to a polygon.
            if (obj is Entity entity)
            {
                afaGeometry = entity.ToAfcGeometry(entity is Curve { Closed: true });
            }

            if (obj is Group group)
            {
                afaGeometry = group.ToAfcGeometry(false, transaction);
            }

            if (afaGeometry is null)
            {
                return null;
            }

            // The result always carries the active map's WKT as its spatial reference, whatever
            // the source entity's coordinates were.
            afaGeometry.RestSpatialReference = new RestSpatialReference()
            {
                Wkt = Active.Map.Wkt
            };

            return afaGeometry;
        }

        [CommandMethod("AFA", "Esri_TestGeometry", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                      | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                      | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void TestGeometry()
        {
            // Round-trips a picked entity: it is converted to an Afc geometry and then drawn back
            // as a new entity in model space, on top of the original, so the two can be compared.
            var options = new PromptEntityOptions("Pick an entity");
            var res = Active.AfaDoc.AcadDocument.Editor.GetEntity(options);
            // A cancelled pick returns before any transaction is started.
            if (res.Status != PromptStatus.OK)
            {
                return;
            }

            using (var t = Active.Document.TransactionManager.StartTransaction())
            {
                var sr = GetGeometry(res.ObjectId, Active.Wkt, t);
                if (sr != null)
                {
                    DrawGeometry(sr, Active.Database, t);
                }

                // The transaction is committed even when nothing was drawn, which ends it without
                // side effects.
                t.Commit();
            }
        }

        /// <summary>
        /// Compares a web feature layer's feature count with the number of records in its tracking
        /// layer and writes a verdict; exceptions are discarded.
        /// </summary>
        [CommandMethod("AFA", "Esri_TestTrackedFeatureCount", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                                 | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                                 | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void TestTrackedFeatureCount()
        {
            try
            {
                using (CommandHelper cm = new CommandHelper())
                {
                    var featureLayer = cm.PromptFeatureLayer("choose web feature layer",
                        Active.Map.WebFeatureLayers);
                    // When the prompt yields no layer, the command ends before any transaction is
                    // opened.
                    if (featureLayer == null) return;

                    var afaDocument = Active.AfaDoc;
                    using (var trans = Active.Document.TransactionManager.StartTransaction())
                    {
                        var fCount = featureLayer.GetFeatureCount(afaDocument, trans);
                        var trackingLayer = afaDocument.AfaTrackingLayerManager.GetFeatureTrackingLayer(featureLayer);
                        if (trackingLayer == null)
                        {
                            cm.WriteMessage("No Tracking Layer Found");
                            // Committed before the early return so the transaction ends the same
                            // way as on the normal path.
                            trans.Commit();
                            return;
                        }

                        var trackingCount = trackingLayer.GetTrackedFeatureRecords().Count();

                        // Only fewer tracked records than features is flagged: with 10 features
                        // and 8 tracked records the warning and "8" are written, while 10 or 12
                        // tracked records both print OK.
                        if (trackingCount < fCount)
                        {
                            cm.WriteMessage("Possible Error:  Tracked Feature Count less than current Feature Count");
                            cm.WriteMessage($"Tracked feature count is {trackingCount}");
                        }
                        else
                        {
                            cm.WriteMessage("OK.  Tracked Feature Count >= current feature count");
                        }

                        trans.Commit();
                    }
                }
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Loads a sibling assembly named TestHarnessCivil.dll from the folder of the executing
        /// assembly; load failures are written as exception messages.
        /// </summary>
        [CommandMethod("AFA", "ETH", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                        | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                        | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void LoadTestHarness()
        {
            try
            {
                using (CommandHelper cm = new CommandHelper())
                {
                    string loc = (Assembly.GetExecutingAssembly()).Location;
                    loc = System.IO.Path.GetDirectoryName(loc);
                    // GetDirectoryName returns null for a root path, and the command then ends
                    // without loading anything.
                    if (loc == null) { return; }

                    // The forward slash is accepted as a separator by Windows path handling, so
                    // the joined path resolves inside the same folder.
                    var assembly = loc + "/TestHarnessCivil.dll";
                    Assembly.LoadFrom(assembly);
                }
            }
            catch (System.Exception e)
            {
                CommandLineMessageService.WriteExceptionMessage(e);
            }
        }

        /// <summary>
        /// Writes the keys of two named-object-dictionary subdictionaries, one for web feature
        /// layers and one for document feature layers, under separate headings.
        /// </summary>
        [CommandMethod("AFA", "Esri_TestListNod", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                     | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                     | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void ListFeatureLayerNamesInNod()
        {
            var db = Active.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    // A missing subdictionary leaves the variable null, so only its heading is
                    // written with no keys below it.
                    var webFLDic = nod.Contains("ESRI_WEBFEATURELAYERS") ?
                        tr.GetObjectAs<DBDictionary>(nod.GetAt("ESRI_WEBFEATURELAYERS")) : null;
                    var docFLDic = nod.Contains("ESRI_FEATURES") ?
                        tr.GetObjectAs<DBDictionary>(nod.GetAt("ESRI_FEATURES")) : null;

                    CommandLineMessageService.WriteMessage("Web Feature Layers");
                    if (webFLDic != null)
                    {
                        foreach (DBDictionaryEntry entry in webFLDic)
                        {
                            CommandLineMessageService.WriteMessage(entry.Key);
                        }
                    }

                    CommandLineMessageService.WriteMessage("Document Feature Layers");
                    if (docFLDic != null)
                    {
                        foreach (DBDictionaryEntry entry in docFLDic)
                        {
                            CommandLineMessageService.WriteMessage(entry.Key);
                        }
                    }

                    CommandLineMessageService.WriteMessage("Complete");
                }
                catch (System.Exception exception)
                {
                    CommandLineMessageService.WriteExceptionMessage(exception);
                }
                finally
                {
                    // The transaction is only read from, and committing it in finally ends it
                    // cleanly whether or not listing threw.
                    tr.Commit();
                }
            }
        }
        
        /// <summary>
        /// Writes one line per tracked record, pairing the GIS feature id with the tracked AutoCAD
        /// ObjectId and a state label; exceptions are discarded.
        /// </summary>
        [CommandMethod("AFA", "Esri_TestTrackedFeatureDump", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                                 | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                                 | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void TestTrackedFeatureDump()
        {
            try
            {
                using (CommandHelper cm = new CommandHelper())
                {
                    var featureLayer = cm.PromptFeatureLayer("choose web feature layer",
                        Active.Map.WebFeatureLayers);
                    if (featureLayer == null) return;

                    var afaDocument = Active.AfaDoc;
                    using (var trans = Active.Document.TransactionManager.StartTransaction())
                    {
                        featureLayer.GetFeatureCount(afaDocument, trans);
                        var trackingLayer = afaDocument.AfaTrackingLayerManager.GetFeatureTrackingLayer(featureLayer);
                        if (trackingLayer == null)
                        {
                            cm.WriteMessage("No Tracking Layer Found");
                            trans.Commit();
                            return;
                        }

                        var records = trackingLayer.GetTrackedFeatureRecords();
                        cm.WriteMessage("GIS Feature Id / Tracked ObjectId  /  ObjectId State");
                        foreach (var record in records)
                        {
                            var msg = record.GisFeatureId + "    /    " + record.ObjectId;

                            // The checks run in order and only the first match is appended, so an
                            // erased id never also shows as effectively erased; an id that matches
                            // none gets no suffix.
                            if (record.ObjectId.IsNull)
                            {
                                msg += "  (IsNull)";
                            }
                            else if (record.ObjectId.IsErased)
                            {
                                msg += "  (Erased)";
                            }
                            else if (record.ObjectId.IsEffectivelyErased)
                            {
                                msg += "  (Effectively Erased)";
                            }
                            else if (record.ObjectId.IsWellBehaved)
                            {
                                msg += "  (Is Well Behaved)";
                            }

                            cm.WriteMessage(msg);
                        }
                        cm.WriteMessage("Tracked Feature Dump Complete");

                        trans.Commit();
                    }
                }
            }
            catch (System.Exception)
            {

            }
        }
        /// <summary>
        /// Hides every layer whose name starts with ESRI_, in any letter case, so "esri_Parcels" is
        /// hidden as well.
        /// </summary>
        [CommandMethod("AFA", "Esri_TestHideLayers", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                        | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                        | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void TestHideLayers()
        {
            try
            {
                using (var helper = new CommandHelper())
                {
                    var database = Active.AfaDoc.AcadDocument.Database;
                    using (var trans = Active.Document.TransactionManager.StartTransaction())
                    {
                        // CLAYER holds the current layer's name; when it is an ESRI_ layer, layer
                        // "0" is made current first so that no hidden layer stays current.
                        if(Application.GetSystemVariable("CLAYER").ToString().StartsWith("ESRI_", StringComparison.OrdinalIgnoreCase))
                        {
                            database.MakeLayerCurrent(database.GetLayer("0", trans).ObjectId);
                        }
                        foreach (var layer in database.Layers(trans).Where(l => l.Name.StartsWith("ESRI_", StringComparison.OrdinalIgnoreCase)))
                        {
                            layer.Hide();
                        }
                        trans.Commit();
                    }
                }
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Returns the insertion point of MText (Location) or single-line text (Position); null or
        /// any other entity gives the origin.
        /// </summary>
        private Point3d GetTextLocation(Entity textEntity)
        {
            if (textEntity is null) { return Point3d.Origin; }

            if (textEntity is MText mText)
            {
                return mText.Location;
            }

            if (textEntity is DBText dbText)
            {
                return dbText.Position;
            }

            return Point3d.Origin;
        }

        /// <summary>
        /// Returns the text content of MText or single-line text, or an empty string for null or
        /// any other entity.
        /// </summary>
        private string GetTextValue(Entity textEntity)
        {
            if (textEntity is null) { return string.Empty; }

            if (textEntity is MText mText)
            {
                // MText.Text is the plain text without formatting codes, while DBText.TextString
                // holds the string as stored.
                return mText.Text;
            }

            if (textEntity is DBText dbText)
            {
                return dbText.TextString;
            }

            return string.Empty;
        }

        /// <summary>
        /// Appends every Entity in the traced collection to model space on the given layer with a
        /// 0.50 mm line weight, skipping non-entity objects.
        /// </summary>
        private ObjectId BuildPolygon(DBObjectCollection sourceObjects, ObjectId layerId, Transaction transaction)
        {
            // An empty collection, or one with no entities, returns ObjectId.Null.
            if (sourceObjects.Count == 0) { return ObjectId.Null; }

            var modelSpace = Active.Database.GetModelSpace(transaction);
            var polygonObjectId = ObjectId.Null;

            foreach (var sourceEntity in sourceObjects)
            {
                if (!(sourceEntity is Entity sourceObject)) { continue; }

                sourceObject.LayerId = layerId;
                sourceObject.LineWeight = LineWeight.LineWeight050;
                polygonObjectId = modelSpace.AppendEntity(sourceObject);
                transaction.AddNewlyCreatedDBObject(sourceObject, true);
            }

            // Only the id of the last appended entity is returned: with two traced entities, the
            // first is still added to the drawing but the second's id is the one returned.
            return polygonObjectId;
        }

        /// <summary>
        /// Builds one labelled polygon feature around each annotation text. The user picks an
        /// annotation layer, a polyline boundary layer and an output name. Each text's insertion
        /// point seeds a boundary trace, and the traced outline becomes a feature of a new document
        /// feature layer.
        /// </summary>
        [CommandMethod("AFA", "Esri_TestBoundary", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                      | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                      | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void CreateBoundaries()
        {
            var document = Active.AfaDoc;
            if (document is null) { return; }

            // The document lock is held for the whole command, covering layer creation, the
            // feature layer setup and the transaction below.
            using (document.AcadDocument.LockDocument())
            {
                using (var commandHelper = new CommandHelper())
                {
                    var textFeatureClass = commandHelper.PromptFeatureLayer(
                        "Input textFeatureClass: ",
                        Active.Map.FeatureLayers.Where(a => a.GeometryType == GeometryType.Annotation)
                            .ToList());
                    var boundariesFeatureClass = commandHelper.PromptFeatureLayer(
                        "Input boundary line feature class: ",
                        Active.Map.FeatureLayers.Where(a =>
                                a.GeometryType == GeometryType.PolylineGeometry)
                            .ToList());
                    // Either prompt yielding no layer ends the command before anything is created.
                    if (textFeatureClass == null || boundariesFeatureClass == null) return;
                    var outName = commandHelper.PromptString("Enter output name", false);
                    if (outName == null) return;
                    // The AutoCAD layer is created before the feature layer lookup, so an early
                    // return after this point leaves the new layer in the drawing.
                    var layerId = Active.Document.Database.CreateAutoCadLayer(outName);

                    var featureLayerName = outName;
                    document.AddDocumentFeatureLayer(outName, featureLayerName, GeometryType.PolygonGeometry,
                                                     false);
                    // The lookup is an exact, case-sensitive name match against the name just used
                    // to create the document feature layer.
                    var outLayer = Active.Map.FeatureLayers.FirstOrDefault(f => f.Name.Equals(featureLayerName));
                    if (outLayer is null)
                    {
                        CommandLineMessageService.WriteMessage(
                            ArcGISForCad.Resources.Localization.Strings.LispError_GenericError);
                        return;
                    }

                    // The new string field "Label" is the field each created label is bound to.
                    var textField = outLayer.AddField(new AfcFieldDto()
                    {
                        FieldName = "Label",
                        FieldType = FieldType.StringType,
                        Editable = true,
                    });

                    // Zoom back to the original layer to set up for the trace
                    AfaFeatureLayerService.Instance.ZoomFeatureLayer(document,
                                                                     new List<IFeatureSchema>()
                                                                     {
                                                                         boundariesFeatureClass
                                                                     });
                    // The text entity ids are collected before the transaction opens; each is then
                    // opened for read inside it.
                    var allObjectIds = textFeatureClass.GetEntityIds(document);

                    using (var transaction = document.AcadDocument.Database.TransactionManager.StartTransaction())
                    {
                        foreach (var textObjectId in allObjectIds)
                        {
                            var textEntity = transaction.GetObject(textObjectId, OpenMode.ForRead);
                            var location = GetTextLocation(textEntity as Entity);
                            var value = GetTextValue(textEntity as Entity);
                            // The trace starts at the text's insertion point, so a non-text entity
                            // traces from the origin.
                            var objectIds = Active.Editor.TraceBoundary(location);

                            // Text with no enclosing boundary is reported by its value and
                            // skipped; no feature is created for it.
                            if (objectIds.Count == 0)
                            {
                                CommandLineMessageService.WriteMessage("No boundaries found for " + value);
                                continue;
                            }

                            var builtPolygon = BuildPolygon(objectIds, layerId, transaction);
                            // Wraps the appended polygon as a feature of the output layer in the
                            // same transaction, then passes the source text's id with the Label
                            // field to create its label.
                            var cadFeature = new AfaCadFeature(builtPolygon, document, outLayer, transaction);
                            cadFeature.CreateLabel(textField, textObjectId, null, true, transaction);
                        }

                        // There is one commit for all the texts; if an exception escapes the loop,
                        // the transaction is disposed without commit and none of the polygons or
                        // labels persist.
                        transaction.Commit();
                    }
                }
            }
        }

        [CommandMethod("AFA", "Esri_TestShowLayers", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw
                                                                        | CommandFlags.NoPaperSpace | CommandFlags.NoHistory
                                                                        | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void TestShowLayers()
        {
            try
            {
                using (var helper = new CommandHelper())
                {
                    var database = Active.AfaDoc.AcadDocument.Database;
                    using (var trans = Active.Document.TransactionManager.StartTransaction())
                    {
                        // Every hidden layer is opened for write and shown, whatever its name,
                        // which also reverses TestHideLayers.
                        foreach (var layer in database.Layers(trans, OpenMode.ForWrite).Where(l => l.IsHidden))
                        {
                            layer.Show();
                        }

                        // Layer usage data is refreshed inside the same transaction, before the
                        // commit.
                        database.UpdateLayerUsageData(trans);
                        trans.Commit();
                    }
                    // After the commit, graphics are flushed, the screen is updated and the
                    // drawing regenerated so the newly shown layers are drawn.
                    Active.AfaDoc.AcadDocument.TransactionManager.FlushGraphics();
                    Active.AfaDoc.AcadDocument.Editor.UpdateScreen();
                    Active.AfaDoc.AcadDocument.Editor.Regen();
                }
            }
            catch (System.Exception)
            {

            }
        }
    }
}
