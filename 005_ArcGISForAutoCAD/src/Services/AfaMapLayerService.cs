/*
 * Runs map-layer commands against AutoCAD drawings. The interface delegates point to static
 * handlers, and most of them first make sure the generic document is an AfaDocument. They then
 * change layer state and ask that document to redraw. Extracting an image goes through these
 * steps: suggest a free file name, show a save dialog, delete any old file, have the document
 * write the on-screen image, then insert it into model space as a RasterImage inside one
 * transaction. Identify is guarded by the shared static IdentifyInProcess flag and shows its
 * results in a modal window or on the command line. Adding a feature layer first tries a
 * FeatureServer form of a MapServer URL and falls back to the URL as given.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ArcGISForAutoCAD.Common;
using DisplayMessageService = ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Maps;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.MapLayers;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Services;
using ArcGISForCad.UI.MapLayers.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ArcGISForAutoCAD.Services
{
    internal class AfaMapLayerService : IMapLayerService
    {
        /// <summary>
        /// Use to avoid nested invoking <see cref="IdentifyLayerAsync"/>.
        /// </summary>
        internal static bool IdentifyInProcess = false;

        public static AfaMapLayerService Instance => new Lazy<AfaMapLayerService>(() => new AfaMapLayerService()).Value;

        /// <summary>
        /// Each property returns a static method as a delegate, so the handlers keep no
        /// per-instance state; the only state they share is the static IdentifyInProcess flag.
        /// </summary>
        public Action<AfcDocument, string> AddAsWebFeatureLayer => _addSublayerAsWebFeatureLayer;

        public Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>, int> AdjustTransparency => _adjustTransparency;

        public Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>> ExtractLayer => _extractWebImageLayer;

        public Action<AfcDocument, AfcWebImageLayer> IdentifyLayer => _identifyLayerToWindow;

        public Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>> RedrawLayers => _redrawLayersInCurrentView;

        public Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>> RemoveLayers => _removeLayers;

        public Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>, bool> SetDynamic => _setDynamic;

        public Action<AfcDocument, AfcRasterServiceLayer, string> SetProcessingTemplateName => _setProcessingTemplateName;

        public Action<AfcDocument, IReadOnlyList<AfcWebImageSubLayer>, bool> SetSubLayerVisibility => _setSubLayerVisibility;

        public Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>, bool> SetVisibility => _setVisibility;

        public Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>> ZoomToLayers => _zoomToLayers;

        #region AddAsWebFeatureLayer
        /// <summary>
        /// Runs as async void, so callers cannot await it, and failures between awaits do not reach
        /// them. A non-Afa document, a blank URL or a URL that does not match the pattern all end
        /// the method with no message.
        /// </summary>
        internal static async void _addSublayerAsWebFeatureLayer(AfcDocument doc, string url)
        {
            if (doc is not AfaDocument afaDoc || afaDoc == null || string.IsNullOrWhiteSpace(url))
                return;

            if (NetworkMonitor.Disconnected())
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_RequiresNetworkConnection);
                return;
            }

            AfcLayerCollection optionalLayers = default;

            // Check if we need to swap out an ArcGIS Server MapServer Layer Url for a Feature Layer Url.
            Match portalLayerIdMatch = Regex.Match(url, @"https?://.*/(?<service>.+)/(?<server>MapServer|ImageServer|FeatureServer|SceneServer)/?(?<index>\w*)", RegexOptions.IgnoreCase);
            if (!portalLayerIdMatch.Success)
                return;

            // The regex ignores case, but this Equals is case-sensitive, so only the exact
            // spelling MapServer attempts the swap. Continuing the example, "Parcels/.*?/3" is
            // replaced by "Parcels/FeatureServer/3".
            if (portalLayerIdMatch.Groups["server"].Value.Equals("MapServer"))
            {
                optionalLayers = await AfcLayer.CreateAfcLayers(Regex.Replace(url, portalLayerIdMatch.Groups["service"]?.ToString() + @"/.*?/" + portalLayerIdMatch.Groups["index"]?.ToString(), portalLayerIdMatch.Groups["service"]?.ToString() + "/FeatureServer/" + portalLayerIdMatch.Groups["index"]?.ToString()), afaDoc.DomainCollection, afaDoc.FeatureLayerPropertyTemplateCollection);
            }

            // Falls back to the original URL when no swap was tried, when the swap produced
            // nothing, or when it produced no feature layers.
            if (optionalLayers == null || !optionalLayers.Any(l => l is AfcWebFeatureLayer))
                optionalLayers = await AfcLayer.CreateAfcLayers(url, afaDoc.DomainCollection, afaDoc.FeatureLayerPropertyTemplateCollection);

            if (optionalLayers == null || !optionalLayers.Any(l => l is AfcWebFeatureLayer))
                return;

            // Only the web feature layers are kept; any other layer types returned for the service
            // are dropped before being added.
            var layerCollection = new AfcLayerCollection(optionalLayers.OfType<AfcWebFeatureLayer>());

            // ConfigureAwait(true) resumes on the captured context, so the credential update below
            // starts from the same thread that added the layers.
            await afaDoc.AddWebFeatureLayers(layerCollection, null).ConfigureAwait(true);

            // Ensure all our Credentials are cached
            await AfcSession.PortalManager.UpdatePortalCredentialsFromCacheAsync().ConfigureAwait(false);
        }
        #endregion

        #region AdjustTransparency
        /// <summary>
        /// An empty list or a value rejected by IsValidTransparency ends the method silently,
        /// without changing or redrawing anything.
        /// </summary>
        internal static void _adjustTransparency(AfcDocument doc, IReadOnlyList<AfcWebImageLayer> afcLayers,
            int newTransparency)
        {
            if (doc is not AfaDocument afaDoc || afaDoc == null)
                return;

            if (!afcLayers.Any())
                return;

            if (!AfcWebImageLayer.IsValidTransparency(newTransparency))
                return;

            // Layers already at the requested value are filtered out, so a call that changes
            // nothing triggers no redraw.
            var layers = afcLayers.Where(x => x.Transparency != newTransparency).ToList();

            if (layers.Count == 0)
                return;

            foreach (var mapLayer in layers)
            {
                mapLayer.Transparency = newTransparency;
            }

            _redrawLayers(doc, layers);
        }
        #endregion

        private static string GetUniqueFileName(string initialDirectory, string suggestedName, string extension)
        {
            // if file initially exists yields initialName(1).extension,
            // if that exists yields initialName(2).extension,
            // and so on. Otherwise returns the initial name.

            var currentName = suggestedName;
            // The index is incremented before use, so the first alternative is "(1)". If
            // Streets.png exists, the result is Streets(1).png, and Streets(2).png if that exists
            // too.
            var index = 0;

            while (File.Exists(Path.Combine(initialDirectory, currentName + extension)))
            {
                currentName = $"{suggestedName}({++index})";
            }

            // The returned name includes the extension, so callers pass it on as a complete file
            // name.
            return currentName + extension;
        }

        #region ExtractWebImageLayer
        /// <summary>
        /// Each layer in the list gets its own save dialog and its own raster insertion; a failure
        /// on one layer writes a message and moves on to the next.
        /// </summary>
        internal static void _extractWebImageLayer(AfcDocument doc, IReadOnlyList<AfcWebImageLayer> mapLayers)
        {
            if (doc is not AfaDocument afaDoc || afaDoc == null)
                return;

            foreach (var mapLayer in mapLayers)
            {
                // Null or disconnected layers cannot render an image, so they are reported with
                // the generic error and skipped.
                if (mapLayer == null || !mapLayer.IsConnected)
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                    continue;
                }

                var suggestedName = "";
                string initialDirectory;

                // A saved drawing proposes its own folder and a prefixed name, for example
                // Plan.dwg with layer Streets gives Plan_Streets. An unsaved drawing proposes the
                // layer name in My Documents.
                if (afaDoc.AcadDocument.IsNamedDrawing)
                {
                    initialDirectory = Path.GetDirectoryName(afaDoc.AcadDocument.Database.Filename);
                    suggestedName = Path.GetFileNameWithoutExtension(afaDoc.AcadDocument.Name) + "_" + mapLayer.Name;
                }
                else
                {
                    initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    suggestedName = mapLayer.Name;
                }

                // Path.GetDirectoryName returns null for a null or root path, so an empty string
                // is used instead and handed to the dialog.
                if (initialDirectory == null)
                {
                    initialDirectory = "";
                }

                // The suggestion already ends in .png and does not collide with an existing file
                // in the proposed folder at the time of the check.
                suggestedName = GetUniqueFileName(initialDirectory, suggestedName, ".png");

                // A cancelled dialog gives an empty path; GenerateRasterImage then returns false,
                // and the generic error line below is written.
                var savePath = FetchFileName(afaDoc,
                    Strings.Command_SelectFile,
                    "PNG (*.png)|*.png",
                    suggestedName,
                    initialDirectory);

                if (!GenerateRasterImage(afaDoc, mapLayer, savePath))
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                }
            }
        }
        /// <summary>
        /// The order matters: the old file is removed first, then the image is written, then its
        /// placement is read, and only then is it inserted. Any failed step returns false and
        /// leaves the drawing unchanged.
        /// </summary>
        internal static bool GenerateRasterImage(AfaDocument afaDoc, AfcWebImageLayer mapLayer, string fileName)
        {
            //Do nothing if no filename
            if (string.IsNullOrWhiteSpace(fileName)) { return false; }

            if (!FileOverwrite(fileName))
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                return false;
            }

            // The same viewport number is passed to both the extract and the position calls, so
            // the saved image and its placement describe the same view.
            var vportNumber = AfaDocument.CurrentViewportNumber();

            //Write the image to file
            if (afaDoc.ExtractTransient(mapLayer, vportNumber, fileName))
            {
                //Determine the position & size of the image, and add it
                Point3d? position = afaDoc.GetTransientPosition(mapLayer, vportNumber, out var h, out var w);

                //Insert file to AutoCAD document
                if (!RasterAddToDrawing(afaDoc.AcadDocument, fileName, position, h, w))
                {
                    return false;
                }
            }
            else { return false; }

            return true;
        }
        #endregion

        #region IdentifyLayer
        /// <summary>
        /// The three checks below each write their own message and return before the flag is set,
        /// so an early return never leaves IdentifyInProcess stuck at true.
        /// </summary>
        internal static async void IdentifyLayerAsync(AfcDocument doc, AfcWebImageLayer afcLayer,
            bool showInWindow = true)
        {
            if (doc is not AfaDocument afaDoc || afaDoc == null)
                return;

            if (IdentifyInProcess)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.MapLayerCommands_IdentifyAlreadyInProgress);
                return;
            }

            if (!afcLayer.SupportsIdentify)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.MapLayerCommands_IdentifyNotSupported);
                return;
            }

            if (!afcLayer.IsVisible)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.MapLayerCommands_IdentifyNotSupportedMapLayerNotVisible);
                return;
            }

            // Set only after every precondition has passed; the finally block clears it on every
            // later exit, including cancel, no results and exceptions.
            IdentifyInProcess = true;

            try
            {
                // The document is locked for the whole exchange: the corner prompts, the awaited
                // identify and the display of results.
                using (afaDoc.AcadDocument.LockDocument())
                {
                    using (CommandHelper commandHelper = new CommandHelper())
                    {
                        // PromptCorners returns null when the user cancels either corner prompt,
                        // which is reported as a cancelled command.
                        var extents = commandHelper.PromptCorners(Strings.Extents_FirstCorner, Strings.Extents_SecondCorner);
                        if (extents == null)
                        {
                            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                            return;
                        }

                        // The picked corners become a bounding box in the map's WKT spatial
                        // reference.
                        var boundingBox = extents.Value.ToBoundingBox(afaDoc.Map.Wkt);

                        DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.MapLayerCommands_IdentifyRequested, afcLayer.Name));

                        // Identify with a user status message while waiting
                        MapIdentifyResults mapIdentifyResults;
                        // The status bar message is disposed, and so removed, as soon as the
                        // identify request returns.
                        using (new DisplayMessageService.AfaStatusBarMessage(string.Format(Strings.MapLayerCommands_IdentifyRequested, afcLayer.Name)))
                        {
                            mapIdentifyResults = await afaDoc.IdentifyLayer(afcLayer as AfcMapImageLayer, boundingBox);
                        }

                        if (mapIdentifyResults == null)
                        {
                            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.IdentifyCommand_NoValues);
                            return;
                        }

                        // With showInWindow set, the results open in a modal window; otherwise
                        // they are written line by line to the command line.
                        if (showInWindow)
                        {
                            ShowIdentifyInWindow(mapIdentifyResults);
                        }
                        else
                        {
                            ReportIdentifyToCommandLine(mapIdentifyResults);
                        }
                    } // CommandHelper
                }
            }
            catch (Exception)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
            }
            finally
            {
                IdentifyInProcess = false;
            }
        }
        #endregion

        #region RedrawLayers
        /// <summary>
        /// A document that is not an AfaDocument is ignored. This is the redraw the other handlers
        /// here use after they change layer state.
        /// </summary>
        internal static void _redrawLayers(AfcDocument doc, IReadOnlyList<AfcWebImageLayer> afcLayers)
        {
            (doc as AfaDocument)?.RedrawLayers(afcLayers);
        }

        /// <summary>
        /// The public RedrawLayers delegate maps to this method, which calls the document's
        /// current-viewport redraw instead of RedrawLayers.
        /// </summary>
        internal static void _redrawLayersInCurrentView(AfcDocument doc, IReadOnlyList<AfcWebImageLayer> afcLayers)
        {
            (doc as AfaDocument)?.RedrawCurrentViewport(afcLayers);
        }
        #endregion

        #region RemoveLayers
        internal static void _removeLayers(AfcDocument doc, IReadOnlyList<AfcWebImageLayer> afcLayers)
        {
            if (doc is not AfaDocument afaDoc || afaDoc == null)
                return;

            if (afcLayers == null || !afcLayers.Any())
                return;

            // Each layer is removed on its own and writes one line: its name with the removed text
            // on success, or the unable-to-remove text on failure.
            foreach (var mapLayer in afcLayers)
            {
                if (!afaDoc.RemoveMapLayer(mapLayer))
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.MapLayerCommands_UnableToRemoveLayer);
                }
                else
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(mapLayer.Name + " : " + Strings.MapLayerCommands_LayerRemoved);
                }
            }
        }
        #endregion

        #region SetDynamic
        /// <summary>
        /// Only the Dynamic flag is changed here, and only on layers whose value differs; no redraw
        /// is requested by this method.
        /// </summary>
        internal static void _setDynamic(AfcDocument doc, IReadOnlyList<AfcWebImageLayer> afcLayers, bool dynamic)
        {
            if (doc is not AfaDocument afaDoc || afaDoc == null)
                return;

            if (afcLayers == null || !afcLayers.Any())
                return;

            foreach (var mapLayer in afcLayers)
            {
                if (mapLayer.Dynamic == dynamic) continue;

                mapLayer.Dynamic = dynamic;
            }
        }
        #endregion

        #region SetProcessingTemplateName
        /// <summary>
        /// The document type is not checked here, but the redraw goes through _redrawLayers, which
        /// ignores non-Afa documents.
        /// </summary>
        internal static void _setProcessingTemplateName(AfcDocument doc, AfcRasterServiceLayer rasterLayer, string name)
        {
            if (rasterLayer == null)
                return;

            // The comparison is taken before the assignment, because afterwards the two values
            // would no longer show whether anything changed.
            var changed = rasterLayer.ProcessingTemplateName != name;

            // Set even in case of a change to permit the setter to set the value to "" if desired.
            rasterLayer.ProcessingTemplateName = name;

            // A redraw is requested only when the name actually changed and the layer is both
            // connected and dynamic.
            if (changed && rasterLayer.IsConnected && rasterLayer.Dynamic)
                _redrawLayers(doc, new List<AfcRasterServiceLayer> { rasterLayer });
        }
        #endregion

        #region SetSubLayerVisibility
        internal static void _setSubLayerVisibility(AfcDocument doc, IReadOnlyList<AfcWebImageSubLayer> afcSubLayers, bool viz)
        {
            if (doc == null)
                return;

            if (afcSubLayers == null || !afcSubLayers.Any())
                return;

            var drawableLayersToRedraw = new List<AfcWebImageLayer>();
            foreach (var subLayer in afcSubLayers)
            {
                // Sublayers whose visibility cannot change, or that already have the requested
                // value, are skipped and do not cause a redraw.
                if (!subLayer.CanChangeVisible || subLayer.IsVisible == viz)
                    continue;

                subLayer.IsVisible = viz;

                // Parents are collected without duplicates, so three changed sublayers of one
                // service redraw that service once.
                if (!drawableLayersToRedraw.Contains<AfcLayer>(subLayer.Parent))
                    drawableLayersToRedraw.Add(subLayer.Parent as AfcWebImageLayer);
            }

            // Runs even when nothing changed; in that case the list passed to the redraw is empty.
            _redrawLayers(doc, drawableLayersToRedraw);
        }
        #endregion

        #region SetVisibility
        internal static void _setVisibility(AfcDocument doc, IReadOnlyList<AfcWebImageLayer> afcLayers, bool viz)
        {
            if (afcLayers == null || !afcLayers.Any())
                return;

            if (doc == null)
                return;

            // The cast assumes the document is an AfaDocument; visibility is set through the
            // document rather than directly on each layer.
            foreach (var mapLayer in afcLayers)
            {
                ((AfaDocument)doc).SetMapLayerVisibility(mapLayer, viz);
            }

            // Only showing layers triggers a redraw here; hiding them requests none from this
            // method.
            if (viz)
            {
                _redrawLayers(doc, afcLayers);
            }
        }
        #endregion

        #region ZoomToLayers
        internal static void _zoomToLayers(AfcDocument doc, IReadOnlyList<AfcWebImageLayer> afcLayers)
        {
            if (afcLayers == null || !afcLayers.Any())
                return;

            if (doc == null)
                return;

            if (doc is not AfaDocument afaDoc || afaDoc == null)
                return;

            // Disconnected layers are left out of the combined extent; if none are connected, the
            // view does not change.
            var layers = afcLayers.Where(l => l.IsConnected)
                .ToArray();

            if (!layers.Any())
                return;

            // The extent starts from the first layer and grows by each layer's full extent. Adding
            // the first layer again leaves the union the same.
            var extents = layers.First().FullExtent.ToExtents3D();

            foreach (var layer in layers)
            {
                extents.AddExtents(layer.FullExtent.ToExtents3D());
            }

            var editor = afaDoc.AcadDocument.Editor;

            editor.Zoom(extents, 1);
        }
        #endregion

        /// <summary>
        /// The window variant of identify, used by the IdentifyLayer delegate; the command-line
        /// variant is reached only by calling IdentifyLayerAsync with false.
        /// </summary>
        private static void _identifyLayerToWindow(AfcDocument doc, AfcWebImageLayer afcLayer)
        {
            IdentifyLayerAsync(doc, afcLayer, true);
        }

        private static string FetchFileName(AfaDocument afaDoc, string prompt, string filter, string suggestedName, string initialDirectory)
        {
            // AllowUrls is false, so only local or network file paths can be chosen in the dialog.
            var fileOptions = new PromptSaveFileOptions(prompt)
            {
                Filter = filter,
                AllowUrls = false,
                InitialDirectory = initialDirectory,
            };

            if (!string.IsNullOrWhiteSpace(suggestedName))
            {
                fileOptions.InitialFileName = suggestedName;
            }

            var fileResult = afaDoc.AcadDocument.Editor.GetFileNameForSave(fileOptions);

            // Any status other than OK, such as a cancel, is turned into an empty string, which
            // callers treat as "no file".
            return fileResult.Status == PromptStatus.OK ? fileResult.StringResult : "";
        }

        /// <summary>
        /// Returns true only when no file is left at the path afterwards; a locked file or a
        /// permission error is caught and returns false.
        /// </summary>
        private static bool FileOverwrite(string fileName)
        {
            // no way around deleting existing image with same path, since
            // RasterImageDefs are cached on the first filename of a redraw.

            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
                return !File.Exists(fileName);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the drawing's image dictionary when none exists yet. Any exception gives null,
        /// which RasterGetImageDef then treats as "no definition".
        /// </summary>
        private static DBDictionary OpenImageDictionary(OpenMode mode, Database db, Transaction tr)
        {
            try
            {
                var imageDictionaryId = RasterImageDef.GetImageDictionary(db);
                if (imageDictionaryId.IsNull)
                    imageDictionaryId = RasterImageDef.CreateImageDictionary(db);
                return tr.GetObject(imageDictionaryId, mode) as DBDictionary;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null if the block table cannot be read as a BlockTable; RasterImageAdd then
        /// reports failure.
        /// </summary>
        private static BlockTableRecord OpenModelSpace(Database db, OpenMode mode, Transaction tr)
        {
            if (tr.GetObject(db.BlockTableId, OpenMode.ForRead) is BlockTable blockTable)
                return tr.GetObject(blockTable[BlockTableRecord.ModelSpace], mode) as BlockTableRecord;
            else
                return null;
        }

        /// <summary>
        /// Any failure returns false; the transaction is committed only after a definition and an
        /// image were both added.
        /// </summary>
        private static bool RasterAddToDrawing(Autodesk.AutoCAD.ApplicationServices.Document doc, string fileName, Point3d? basePoint, double height, double width)
        {
            if (basePoint == null)
                return false;

            if (string.IsNullOrWhiteSpace(fileName))
                return false;

            // The document is locked with ProtectedAutoWrite for the write, separately from any
            // lock a caller may already hold.
            using (doc.LockDocument(Autodesk.AutoCAD.ApplicationServices.DocumentLockMode.ProtectedAutoWrite, null, null, false))
            {
                var database = doc.Database;

                using (var tr = database.TransactionManager.StartTransaction())
                {
                    var added = false;
                    try
                    {
                        var rasterImageDef = RasterGetImageDef(OpenImageDictionary(OpenMode.ForWrite, database, tr), fileName, out var rasterImageDefId, tr);
                        added = RasterImageAdd(database, rasterImageDef, rasterImageDefId, basePoint.GetValueOrDefault(), height, width, tr);
                        return added;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    finally
                    {
                        // The commit runs only when the image was fully added; otherwise the
                        // transaction is aborted on dispose.
                        if (added)
                            tr.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Registers a definition for the file under a dictionary key from RasterSuggestName. The
        /// ObjectId is returned through the out parameter because the image entity links to it by
        /// id.
        /// </summary>
        private static RasterImageDef RasterGetImageDef(DBDictionary imageDictionary, string fileName, out ObjectId rasterImageDefId, Transaction tr)
        {
            // Set first so the out parameter is defined on the early return when there is no
            // dictionary.
            rasterImageDefId = ObjectId.Null;
            if (imageDictionary == null)
                return null;

            var suggestName = RasterSuggestName(imageDictionary, fileName);
            if (imageDictionary.Contains(suggestName))
            {
                rasterImageDefId = imageDictionary.GetAt(suggestName);
                return tr.GetObject(rasterImageDefId, OpenMode.ForWrite) as RasterImageDef;
            }

            // Load reads the image file from disk, so the file must already exist;
            // GenerateRasterImage only calls this after the extract succeeded.
            RasterImageDef rasterImageDef = new RasterImageDef
            {
                SourceFileName = fileName
            };
            rasterImageDef.Load();
            imageDictionary.UpgradeOpen();
            // SetAt stores the definition under the key and returns its new ObjectId;
            // AddNewlyCreatedDBObject then lets the transaction commit or abort it.
            rasterImageDefId = imageDictionary.SetAt(suggestName, rasterImageDef);
            tr.AddNewlyCreatedDBObject(rasterImageDef, true);

            return rasterImageDef;
        }

        /// <summary>
        /// Builds the image entity, adds it to model space, places it below other objects and links
        /// it to its definition. Any exception returns false so the caller skips the commit.
        /// </summary>
        private static bool RasterImageAdd(Database db, RasterImageDef rasterImageDef, ObjectId rasterImageDefId, Point3d basePoint, double h, double w, Transaction tr)
        {
            try
            {
                using (var rasterImage = new RasterImage())
                {
                    rasterImage.ImageDefId = rasterImageDefId;

                    //width and height with AutoCAD orientation
                    var width = new Vector3d(w, 0.0, 0.0);
                    var height = new Vector3d(0.0, h, 0.0);

                    // The base point is the image's lower-left corner, with the u vector along X
                    // (width) and the v vector along Y (height). With w=200 and h=100 the image
                    // covers base to base+(200,100).
                    rasterImage.Orientation = new CoordinateSystem3d(basePoint, width, height);

                    rasterImage.Rotation = 0.0;
                    rasterImage.ImageTransparency = true;

                    // Add the new object to the block table record and the transaction
                    var btr = OpenModelSpace(db, OpenMode.ForWrite, tr);
                    if (btr == null)
                        return false;

                    var rasterImageId = btr.AppendEntity(rasterImage);
                    tr.AddNewlyCreatedDBObject(rasterImage, true);

                    //Send it to the back of drawing ( or at least behind any other ArcGis rasters )
                    DrawOrderTable dot = tr.GetObject(btr.DrawOrderTableId, OpenMode.ForWrite) as DrawOrderTable;
                    var toBottom = new ObjectIdCollection { rasterImageId };

                    dot.MoveToBottom(toBottom);

                    // Enable raster reactors and associate the image with its definition
                    RasterImage.EnableReactors(true);
                    rasterImage.AssociateRasterDef(rasterImageDef);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike GetUniqueFileName, the counter is appended without parentheses: Streets becomes
        /// Streets1, then Streets2, until the name is not yet a key.
        /// </summary>
        private static string RasterSuggestName(DBDictionary imageDictionary, string fileName)
        {
            var suggestName = RasterImageDef.SuggestName(imageDictionary, fileName);

            var currentName = suggestName;
            var index = 0;
            while (imageDictionary.Contains(currentName))
            {
                index++;
                currentName = suggestName + index.ToString();
            }
            return currentName;
        }

        /// <summary>
        /// For each result, writes a "LayerId : LayerName" header, then one indented line per
        /// attribute, then a blank separator.
        /// </summary>
        private static void ReportIdentifyToCommandLine(MapIdentifyResults results)
        {
            if (results == null)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                return;
            }

            if (results.Values.Count == 0)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.IdentifyCommand_NoValues);
                return;
            }

            foreach (var mapIdentifyResult in results.Values)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage($"{mapIdentifyResult.LayerId} : {mapIdentifyResult.LayerName}");

                foreach (var att in mapIdentifyResult.Attributes)
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage("   " + att.Key + " : " + att.Value);
                }

                DisplayMessageService.CommandLineMessageService.WriteMessage(Environment.NewLine);
            }
        }

        /// <summary>
        /// ShowModalWindow blocks until the window closes. When called from IdentifyLayerAsync, the
        /// document lock and the IdentifyInProcess flag stay in place until then.
        /// </summary>
        private static void ShowIdentifyInWindow(MapIdentifyResults results)
        {
            if (results == null)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                return;
            }

            if (results.Values.Count == 0)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.IdentifyCommand_NoValues);
                return;
            }

            var model = new MapLayerIdentifyResultsViewModel(results);
            var view = new MapLayerIdentifyWindow(model);
            Application.ShowModalWindow(view);
        }
    }
}
