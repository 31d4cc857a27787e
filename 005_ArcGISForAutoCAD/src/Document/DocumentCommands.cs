/*
 * AutoCAD commands that create document feature layers from drawing content, import a schema from
 * another drawing, load map layers and change the symbol used for point features. Each
 * transaction-based command opens a transaction on the active database, runs one private helper
 * and commits only after that helper returns. The helpers read the active document, database and
 * editor through Common.Active rather than taking them as parameters, except EntityToFeatureLayer,
 * which receives the document. The entity path reduces a selection to one shared geometry type
 * plus common layer, colour and linetype values, turns those into an AND filter, and opens the
 * add-feature-layer dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ArcGISForCad.UI.FeatureDataset.View;
using ArcGISForCad.UI.FeatureDataset.ViewModel;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForAutoCAD.FeatureLayer.DocumentFeatureLayer;
using ArcGISForCad.Features;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Resources.Localization;
using DisplayMessageService = ArcGISForAutoCAD.Common.DisplayMessageService;

namespace ArcGISForAutoCAD.Document
{
    internal class DocumentCommands
    {
        /// <summary>
        /// Both command names run the same code; the second name also carries NoHistory. If the
        /// helper throws, Commit is skipped and disposing the transaction aborts its changes.
        /// </summary>
        [CommandMethod("AFA", "ESRI_BlockToFeatureLayer", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        [CommandMethod("AFA", "ESRI_BlockToFC", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void BlockToFeatureLayerCommand()
        {
            using (Transaction transaction = Common.Active.Database.TransactionManager.StartTransaction())
            {
                BlockToFeatureLayer(transaction);

                transaction.Commit();
            }
        }

        [CommandMethod("AFA", "ESRI_EntityToFeatureLayer", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void EntityToFeatureLayerCommand()
        {
            using (Transaction transaction = Common.Active.Database.TransactionManager.StartTransaction())
            {
                EntityToFeatureLayer(transaction, Common.Active.AfaDoc);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Shared by the dialog and command-line import commands. A null, empty or whitespace path
        /// returns without a message. Any exception from the import is caught here and becomes a
        /// generic command-line error, so it never reaches the async void callers.
        /// </summary>
        public static async Task ImportSchemaCommand(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            try
            {
                await DocumentUtils.Import(Common.Active.AfaDoc, path);
            }
            catch
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
            }
        }

        [CommandMethod("AFA", "ESRI_LayerToFeatureLayer", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        [CommandMethod("AFA", "ESRI_LayerToFC", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void LayerToFeatureLayerCommand()
        {
            using (Transaction transaction = Common.Active.Database.TransactionManager.StartTransaction())
            {
                CadLayerToFeatureLayer(transaction);

                transaction.Commit();
            }
        }

        [CommandMethod("AFA", "ESRI_NewFeatureLayer", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        [CommandMethod("AFA", "ESRI_NewFeatureClass", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void AddFeatureLayerCommand()
        {
            // The transaction stays open while the modal dialog is shown, and Commit runs only
            // after the dialog closes.
            using (Transaction transaction = Common.Active.Database.TransactionManager.StartTransaction())
            {
                AddDocumentFeatureLayer(transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Materialises the ids and gives every selected point feature a plain point symbol without
        /// prompting.
        /// </summary>
        private static void PointToDbPoint(IEnumerable<ObjectId> ids)
        {
            var symbol = new AfaFeatureLayerSymbol { AfaSymbolType = AfaPointSymbolTypeEnum.Point };
            EntityUtilities.ReplacePointFeaturesWithNewSymbol(Common.Active.AfaDoc, ids.ToList(), symbol);
        }

        /// <summary>
        /// Asks for a COGO prefix that is stored as the symbol descriptor. Any non-OK prompt status
        /// returns silently, with no cancel message, unlike PointToBlock.
        /// </summary>
        private static void PointToCogoPoint(IEnumerable<ObjectId> ids)
        {
            var options = new PromptStringOptions(Strings.SymbolSelector_PromptCogoPrefix);
            PromptResult result = Common.Active.Editor.GetString(options);
            if (result.Status != PromptStatus.OK)
            {
                return;
            }

            var symbol = new AfaFeatureLayerSymbol { AfaSymbolType = AfaPointSymbolTypeEnum.CogoPoint, SymbolDescriptor = result.StringResult };
            EntityUtilities.ReplacePointFeaturesWithNewSymbol(Common.Active.AfaDoc, ids.ToList(), symbol);
        }

        /// <summary>
        /// Both early exits print the cancel message: either no block name was chosen, or the name
        /// has no block table record in the active database.
        /// </summary>
        private static void PointToBlock(IEnumerable<ObjectId> ids)
        {
            string blockName = CommandHelper.PromptBlockNames(Strings.FeatureLayerCommand_SelectBlockName);
            if (string.IsNullOrEmpty(blockName))
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                return;
            }

            ObjectId blockId = Common.Active.Database.GetBlockTableRecordId(blockName);
            if (blockId == ObjectId.Null)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                return;
            }

            var symbol = new AfaFeatureLayerSymbol { AfaSymbolType = AfaPointSymbolTypeEnum.Insert, SymbolObjectId = blockId, SymbolDescriptor = blockName };
            EntityUtilities.ReplacePointFeaturesWithNewSymbol(Common.Active.AfaDoc, ids.ToList(), symbol);
        }

        [CommandMethod("AFA", "ESRI_ChangeElementType", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        [CommandMethod("AFA", "ESRI_PointToBlock", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void ChangeElementType()
        {
            // AfaSymbolTypeEnum is checked against null as an object, so the prompt can return no
            // value. Automatic is not a concrete symbol and is treated like a cancel.
            AfaSymbolTypeEnum selectedType = CommandHelper.PromptPointSymbolTypes("", false);

            if ((object)selectedType == null
                || Equals(selectedType, AfaSymbolTypeEnum.Automatic))
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                return;
            }

            // The filter restricts the selection to model space. An existing pick-first set is
            // used if there is one; otherwise the user is prompted, and only point geometry is
            // accepted.
            var selectFilter = new SelectionFilter(new ResultBuffer().AddRange(FeatureLayerUtils.ModelSpaceFlag).AsArray());
            List<ObjectId> ids = Common.Active.Editor.GetCurrentSelectionOrPrompt(selectFilter, GeometryType.Point, out PromptStatus status).ToList();

            if (status != PromptStatus.OK || !ids.Any())
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFound);
                return;
            }

            // Equals is used because the prompt returns AfaSymbolTypeEnum while the cases are
            // AfaPointSymbolTypeEnum values. A type that matches none of the three cases leaves
            // the selection unchanged, with no message.
            if (Equals(selectedType, AfaPointSymbolTypeEnum.Insert))
            {
                PointToBlock(ids);
            }
            else if (Equals(selectedType, AfaPointSymbolTypeEnum.Point))
            {
                PointToDbPoint(ids);
            }

            // A separate if rather than else-if, but the three values differ, so at most one
            // conversion runs.
            if (Equals(selectedType, AfaPointSymbolTypeEnum.CogoPoint))
            {
                PointToCogoPoint(ids);
            }
        }
  
        [CommandMethod("AFA", "ESRI_ImportSchema", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public async void ImportSchemaCommand()
        {
            // A cancelled file dialog returns an empty path, and the command ends with no message.
            string path = FolderFileUtilities.OpenFileDialogDwgDwt(Strings.FeatureDataset_ImportSchema);
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            await ImportSchemaCommand(path);
        }

        /// <summary>
        /// Command-line form, marked by the leading hyphen, that reads the path as typed text
        /// instead of showing a file dialog.
        /// </summary>
        [CommandMethod("AFA", "-ESRI_ImportSchema", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public async void ImportSchemaCommandLine()
        {
            using (var command = new CommandHelper())
            {
                string path = command.PromptString(Strings.ImportCommand_ImportFrom, false);
                // Only an explicit cancel is checked here; an empty answer reaches
                // ImportSchemaCommand(path), which ignores blank paths.
                if (command.Status == BufferStatus.Cancelled)
                {
                    return;
                }

                // The await is inside the using block, so the CommandHelper is disposed only after
                // the import finishes.
                await ImportSchemaCommand(path);
            }
        }

        /// <summary>
        /// Returns early when there is no active document or when the map already has web image
        /// layers, so running it again does not reload them.
        /// </summary>
        [CommandMethod("AFA", "esri_InitMap", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public async void InitializeMapLayers()
        {
            AfaDocument afaDoc = Common.Active.AfaDoc;
            if (afaDoc == null)
            {
                return;
            }

            if (afaDoc.Map.HasWebImageLayers)
            {
                return;
            }

            await DocumentDto.LoadMapLayers(afaDoc);
            // Redraws only when the load actually produced web image layers, and only the
            // connected ones.
            if (afaDoc.Map.HasWebImageLayers)
            {
                afaDoc.RedrawLayers(afaDoc.Map.ConnectedWebImageLayers);
            }
        }

        private static void AddDocumentFeatureLayer(Transaction transaction)
        { 
            // The static ConditionDto.Instance is replaced from the active document's settings
            // before the view model is built. The dialog then starts from the default
            // feature-layer DTO, unlike EntityToFeatureLayer, which pre-fills a filter.
            ConditionDto.Instance = Common.Active.AfaDoc.CreateCompositeConditionSettings(transaction);

            var viewModel = new AddFeatureLayerViewModel(Common.Active.AfaDoc, new AfaDocumentFeatureLayer(DocumentFeatureLayerDto.DefaultDto));
            var view = new FeatureLayerView(viewModel);

            Application.ShowModalWindow(view);
        }

        /// <summary>
        /// Each member is a distinct bit, so AggregateGeometry can hold every candidate geometry at
        /// once and clear them one at a time.
        /// </summary>
        [System.Flags]
        private enum GeometryFlag
        {
            Annotation = 1,
            Point = 2,
            Polyline = 4,
            MultiPatch = 8
        }

        /// <summary>
        /// Returns the colour index only when all entities share it. For example, indices 1,1,1
        /// give 1, while 1,2 or an empty list give null.
        /// </summary>
        private static int? AggregateColor(IEnumerable<Entity> entities)
        {
            var colors = entities.Select(x => x.ColorIndex).Distinct().ToArray();
            return colors.Length == 1 ? colors[0] : (int?)null;
        }

        /// <summary>
        /// Starts with all four candidate bits and, for each entity, clears every bit whose type
        /// test fails for that entity. What remains is the set of types every entity passes. Ties
        /// are broken in the order Annotation, Point, Polyline, MultiPatch. For example, if one
        /// entity passes only IsText and another passes only IsPolyline, both bits are cleared and
        /// the result is null. Polygon is never produced here. An empty list keeps the seed and
        /// would give Annotation, which is why the caller rejects empty selections first.
        /// </summary>
        private static GeometryType? AggregateGeometry(IEnumerable<Entity> entities)
        {
            var flag = entities.Aggregate(GeometryFlag.Annotation | GeometryFlag.Point | GeometryFlag.Polyline | GeometryFlag.MultiPatch, (flag, entity) =>
            {
                // The HasFlag test skips the type lookup once a bit has already been cleared.
                if (flag.HasFlag(GeometryFlag.Annotation) && !FeatureLayerUtils.IsText(entity.ObjectId))
                {
                    flag &= ~GeometryFlag.Annotation;
                }
                if (flag.HasFlag(GeometryFlag.Polyline) && !FeatureLayerUtils.IsPolyline(entity.ObjectId))
                {
                    flag &= ~GeometryFlag.Polyline;
                }
                if (flag.HasFlag(GeometryFlag.MultiPatch) && !FeatureLayerUtils.IsMultipatch(entity.ObjectId))
                {
                    flag &= ~GeometryFlag.MultiPatch;
                }
                if (flag.HasFlag(GeometryFlag.Point) && !FeatureLayerUtils.IsPoint(entity.ObjectId))
                {
                    flag &= ~GeometryFlag.Point;
                }

                return flag;
            });

            return flag.HasFlag(GeometryFlag.Annotation) ? GeometryType.Annotation :
                flag.HasFlag(GeometryFlag.Point) ? GeometryType.Point :
                flag.HasFlag(GeometryFlag.Polyline) ? GeometryType.Line :
                flag.HasFlag(GeometryFlag.MultiPatch) ? GeometryType.MultiPatch :
                (GeometryType?)null;
        }

        /// <summary>
        /// Joins the distinct layer names in order of first appearance. For example, layers A, B, A
        /// give "A,B".
        /// </summary>
        private static string AggregateLayer(IEnumerable<Entity> entities)
        {
            return string.Join(",", entities.Select(e => e.Layer).Distinct());
        }

        /// <summary>
        /// Returns the shared linetype name, or an empty string when the entities use more than
        /// one.
        /// </summary>
        private static string AggregateLineType(IEnumerable<Entity> entities)
        {
            var lineTypes = entities.Select(x => x.Linetype).Distinct().ToArray();
            return lineTypes.Length == 1 ? lineTypes[0] : string.Empty;
        }

        private static void BlockToFeatureLayer(Transaction transaction)
        {
            // Count calls AddDocumentFeatureLayer once per block table record and counts only the
            // calls that return true, so records that are skipped or rejected are not included in
            // the reported number.
            int featureLayerAddCount = Common.Active.Database
                .GetBlockTableRecords(transaction)
                .Count(blockTableRecord => Common.Active.AfaDoc.AddDocumentFeatureLayer(blockTableRecord, transaction));

            DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.FeatureLayerCommands_FeatureLayersCreated, featureLayerAddCount));
        }

        private static void EntityToFeatureLayer(Transaction transaction, AfaDocument doc)
        {
            using (var commandHelper = new CommandHelper())
            {
                // The selection uses the ESRI layer exclusion filter. Opened objects that are not
                // entities are dropped by OfType.
                var entities = commandHelper.PromptSelectionSet(CommandHelper.EsriLayerExclusionFilter)
                    .Select(id => transaction.GetObject(id, OpenMode.ForRead)).OfType<Entity>().ToList();

                // An empty selection, including a cancelled one, ends with a generic error
                // message.
                if (entities.Count == 0)
                {
                    commandHelper.WriteMessage(Strings.Command_ErrorGeneric);
                    return;
                }

                var geometry = AggregateGeometry(entities);
                // A null geometry means the selected entities share none of the four candidate
                // types.
                if (!geometry.HasValue)
                {
                    commandHelper.WriteMessage(Strings.Command_ErrorGeneric);
                    return;
                }

                string layer = AggregateLayer(entities);
                string lineType = AggregateLineType(entities);
                int? color = AggregateColor(entities);

                var conditions = new AndCondition();
                // DXF group codes: 8 is the layer name, 62 the colour index and 6 the linetype.
                // The layer condition is always added; values are escaped so AutoCAD wildcard
                // characters in names are matched literally.
                conditions.AddCondition(new Condition("8", AfaConditionService.EscapeAutoCadWildCardCharacters(layer), Comparison.Equal));
                // Colour index 256 means ByLayer, so it adds no colour condition beyond the layer
                // match. A mixed colour selection (null) adds none either.
                if (color.HasValue && color.Value != 256)
                {
                    conditions.AddCondition(new Condition("62", color.Value, Comparison.Equal));
                }
                // An empty string means the selection uses mixed linetypes. ByLayer is skipped for
                // the same reason as colour 256.
                if (!string.IsNullOrEmpty(lineType) && lineType != "ByLayer")
                {
                    conditions.AddCondition(new Condition("6", AfaConditionService.EscapeAutoCadWildCardCharacters(lineType), Comparison.Equal));
                }

                // The feature layer starts with an empty handle. It carries only the built filter
                // and geometry, and the dialog is where the user finishes it.
                var featureLayer = new AfaDocumentFeatureLayer(new DocumentFeatureLayerDto { Handle = string.Empty, FilterExpression = conditions, GeometryType = geometry.Value });

                var viewModel = new AddFeatureLayerViewModel(doc, featureLayer);
                var view = new FeatureLayerView(viewModel);

                Application.ShowModalWindow(view);
            }
        }

        internal static void CadLayerToFeatureLayer(Transaction transaction)
        {
            Database database = Common.Active.Database;
            int featureLayerAddCount = 0;

            // LayerTableRecord.IsUsed is only meaningful after UpdateLayerUsageData has run, so
            // this call must come before the IsUsed test below.
            database.UpdateLayerUsageData(transaction);
            var layers = database.Layers(transaction, OpenMode.ForRead).ToList();
            var recordCount = layers.Count;

            using (var progressBar = new ProgressMeter())
            {
                // The limit equals the number of layers, and the meter advances once per layer at
                // the top of the loop, so skipped layers still move it forward.
                progressBar.SetLimit(recordCount);
                string message = string.Format(Strings.FeatureLayerCommand_CreatingFeatureLayers);

                progressBar.Start(message);

                foreach (LayerTableRecord tableRecord in layers)
                {
                    progressBar.MeterProgressUpdate();

                    // Layers that are unused, off, frozen, hidden, locked or dependent get no
                    // feature layers.
                    if (!tableRecord.IsUsed
                        || tableRecord.IsOff
                        || tableRecord.IsFrozen
                        || tableRecord.IsHidden
                        || tableRecord.IsLocked
                        || tableRecord.IsDependent)
                        continue;

                    string layerName = tableRecord.Name;
                    // Names starting with ESRI_ in any case, such as "esri_points", are skipped.
                    if (layerName.StartsWith("ESRI_", System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Each eligible layer tries five geometry types in turn, and each successful
                    // add counts separately, so one layer can add up to five to the total.
                    if (Common.Active.AfaDoc.AddDocumentFeatureLayer(layerName, GeometryType.Annotation, true))
                        featureLayerAddCount++;

                    if (Common.Active.AfaDoc.AddDocumentFeatureLayer(layerName, GeometryType.Polygon, true))
                        featureLayerAddCount++;

                    if (Common.Active.AfaDoc.AddDocumentFeatureLayer(layerName, GeometryType.Point, true))
                        featureLayerAddCount++;

                    if (Common.Active.AfaDoc.AddDocumentFeatureLayer(layerName, GeometryType.Line, true))
                        featureLayerAddCount++;

                    if (Common.Active.AfaDoc.AddDocumentFeatureLayer(layerName, GeometryType.MultiPatch, true))
                        featureLayerAddCount++;
                }

                progressBar.Stop();
            }

            // Reports the total number of feature layers created, not the number of CAD layers
            // processed.
            DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.FeatureLayerCommands_FeatureLayersCreated, featureLayerAddCount));
        }
    }
}
