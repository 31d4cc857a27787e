/*
 * Runs the AutoCAD command-line commands that act on the web image layers of the active map:
 * identify features, pick layers and an action, reset prompt muting, and redraw every layer.
 * MapLayerCommandAsync asks for one or more layers, offers the action keywords that
 * BuildMapImageLayersCommandList allows for that choice, and then passes control to one Layer*
 * handler. The handlers get further input through the Fetch* helpers, which print a cancel message
 * and return 0, -1 or null when a prompt does not end OK. The callers check for that value and
 * stop. Most handlers that change a layer end with a redraw. The document, map and editor are read
 * from Common.Active at each call, and no layer state is kept between commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArcGISForAutoCAD.App;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Services;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.MapLayers;
using ArcGISForCad.Resources.Localization;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ArcGISForCad.Document;
using DisplayMessageService = ArcGISForAutoCAD.Common.DisplayMessageService;

namespace ArcGISForAutoCAD.Maps
{
    /// <summary>
    /// Holds no instance state; the constants below are both the keyword text offered to the user
    /// and the values the dispatch switch compares against, so one constant keeps the two in step.
    /// </summary>
    public class MapLayerCommands
    {
        /// <summary>
        /// Only the option lists built in BuildMapImageLayersCommandList decide which of these
        /// keywords are offered for a given selection.
        /// </summary>
        private const string VisibleKeywordName = "Visible";
        private const string TransparencyKeywordName = "Transparency";
        private const string ExtractKeywordName = "eXtract";
        private const string ZoomKeywordName = "Zoom";
        private const string DynamicKeywordName = "Dynamic";
        private const string RemoveKeywordName = "reMove";
        private const string RedrawKeywordName = "Redraw";
        private const string SublayerKeywordName = "Sublayer-visibility";
        private const string ProcessingTemplateKeywordName = "ProcessingTemplate";

        /// <summary>
        ///     Resets the -MUT status to non muted
        /// </summary>
        [CommandMethod("AFA", "ESRI_QuietFinishCommand", CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
        public static void FinishCommand()
        {
            // Setting NOMUTT back to 0 restores normal display of prompts and messages after a
            // command that ran with them muted.
            Application.SetSystemVariable("NOMUTT", 0);
        }

        /// <summary>
        ///     Handle the identify command.
        /// </summary>
        [CommandMethod("AFA", "ESRI_IdentifyMap", CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        [CommandMethod("AFA", "-ESRI_IdentifyMap", CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void IdentifyMap()
        {
            // A result of 0 means there was no connected, identify-capable layer, the prompt was
            // cancelled or parsing failed; the message has already been printed by the helper.
            var mapLayerId = FetchIdentifySupportedMapLayerId();
            if (mapLayerId <= 0) return;

            // CMDNAMES holds the name of the running command, so this is true for ESRI_IdentifyMap
            // and false for -ESRI_IdentifyMap; the value is passed on as the showInWindow flag.
            var inCommandLine = !Application.GetSystemVariable("CMDNAMES").ToString().StartsWith("-", StringComparison.Ordinal);

            LayerIdentify(mapLayerId, Common.Active.AfaDoc, inCommandLine);
        }

        /// <summary>
        ///     Handle the map layer command asynchronous.
        /// </summary>
        [CommandMethod("AFA", "ESRI_MapLayer", CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static async void MapLayerCommandAsync()
        {
            // The helper stays alive across the awaited handler below and is disposed only after
            // that handler completes.
            using (var cmdHelper = new CommandHelper())
            {
                // Checked before prompting so an empty map prints a message instead of showing an
                // empty layer prompt.
                if (!Common.Active.Map.WebImageLayers.Any())
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.MapLayerCommands_No_layers);
                    return;
                }

                // An empty selection ends the command, so every handler below receives at least
                // one layer.
                var selectedLayers = cmdHelper.PromptMapLayerOrAll("", Common.Active.Map.WebImageLayers);
                if (!selectedLayers.Any())
                    return;

                // The keyword list depends on the selection: more than one layer gets only the
                // actions that work on a group, and a single raster service layer also gets
                // ProcessingTemplate.
                var options = BuildMapImageLayersCommandList(selectedLayers);
                var keyword = cmdHelper.PromptSortedStringOptions("", options);

                // A keyword that matches no case leaves the command without any action.
                switch (keyword)
                {
                    case VisibleKeywordName:
                        await LayerVisibleAsync(selectedLayers);
                        break;
                    case RedrawKeywordName:
                        await LayerRedrawAsync(selectedLayers);
                        break;
                    case RemoveKeywordName:
                        LayerRemove(selectedLayers);
                        break;
                    case SublayerKeywordName:
                        // The handlers that take selectedLayers[0] are reachable only when exactly
                        // one layer was selected, because their keywords are not offered for
                        // larger selections.
                        await SubLayerVisibilityAsync(selectedLayers[0], Common.Active.AfaDoc);
                        break;
                    case TransparencyKeywordName:
                        await LayerTransparencyAsync(selectedLayers);
                        break;
                    case ZoomKeywordName:
                        LayerZoom(selectedLayers[0]);
                        break;
                    case DynamicKeywordName:
                        LayerDynamic(selectedLayers);
                        break;
                    case ExtractKeywordName:
                        LayerExtract(selectedLayers[0], Common.Active.AfaDoc);
                        break;
                    case ProcessingTemplateKeywordName:
                        // The cast yields null for layers that are not raster service layers; the
                        // handler returns at once in that case, although the keyword is only
                        // offered for raster layers.
                        await LayerProcessingTemplateAsync(selectedLayers[0] as AfcRasterServiceLayer,
                            Common.Active.AfaDoc);
                        break;
                }
            }
        }

        /// <summary>
        ///     Command to refresh all map layers (in the current document).
        /// </summary>
        [CommandMethod("AFA", "ESRI_RedrawMapLayers", CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public async void RefreshMaps()
        {
            // With no network the command stops before any drawing is attempted.
            if (!AppUtilities.CheckNetwork()) { return; }
            // Redraws every layer of the active document, not only the layers currently selected.
            await Common.Active.AfaDoc.DrawAll(true);
        }

        /// <summary>
        ///     Build the map image sublayer keywords.
        /// </summary>
        /// <param name="subLayer">the map image sublayer</param>
        /// <param name="validList">the valid keywords</param>
        /// <param name="pKeyOpts">the prompt keyword options</param>
        private static void BuildSublayerKeywords(AfcSubLayer subLayer, Dictionary<string, AfcSubLayer> validList,
            ref PromptKeywordOptions pKeyOpts)
        {
            // Guards the recursion so a null entry in a sublayer tree adds nothing.
            if (subLayer == null) return;
            // For example, sublayer 3 named Roads gets the keyword "3" and the display text "3 -
            // Roads", so the user types the id.
            var keywordName = $"{subLayer.SubLayerId} - {subLayer.Name}";
            var key = subLayer.SubLayerId.ToString();
            pKeyOpts.Keywords.Add(key, key, keywordName);
            // The dictionary indexer overwrites an existing entry, so when ids repeat the last
            // sublayer visited is the one returned.
            validList[key] = subLayer;

            // Depth-first walk: a parent's keyword is added before its children's, so nested
            // sublayers follow their parent in the prompt.
            foreach (var item in subLayer.SubLayers)
            {
                BuildSublayerKeywords(item, validList, ref pKeyOpts);
            }
        }

        /// <summary>
        ///     Fetch a valid map image layer identifier
        /// </summary>
        /// <returns>Map image layer id</returns>
        private static int FetchIdentifySupportedMapLayerId()
        {
            var map = Common.Active.Map;
            // Only layers that are connected and report identify support can be chosen; the rest
            // are left out of the prompt.
            var mapLayers = map.MapImageLayers.Where(layer =>
                layer.IsConnected && layer.SupportsIdentify == true).ToList();
            var layerCount = mapLayers.Count;

            if (layerCount == 0)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.MapLayerCommands_No_layers);
                return 0;
            }

            // With exactly one candidate layer no prompt is shown and its id is returned directly.
            if (layerCount == 1)
            {
                return mapLayers.First().LayerId;
            }

            // Arbitrary input is accepted here, so the loop below checks the typed text itself and
            // prompts again until it is one of the listed layer ids.
            var pKeyOpts = new PromptKeywordOptions(string.Empty)
            {
                Message = Strings.MapLayerCommands_SelectLayer,
                AllowNone = false,
                AllowArbitraryInput = true
            };

            // Collects the same key strings that are registered as keywords, so the loop can test
            // typed text against them.
            var validLayers = new List<string>();
            // we know there are at least 2 layers at this point
            foreach (var layer in mapLayers)
            {
                var keywordName = $"{layer.LayerId} - {layer.Name}";
                var key = layer.LayerId.ToString();
                pKeyOpts.Keywords.Add(key, key, keywordName);
                validLayers.Add(key);
            }

            int layerId;
            PromptResult keywordResponse; 
            // Repeats until the response equals a listed id; any non-OK status, such as Esc, ends
            // with 0 and a cancel message.
            do
            {
                pKeyOpts.AllowNone = false;
                keywordResponse = Common.Active.Editor.GetKeywords(pKeyOpts);
                if (keywordResponse.Status != PromptStatus.OK)
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                    return 0;
                }
            } while (!validLayers.Contains(keywordResponse.StringResult));

            try
            {
                // The text is already known to be a LayerId printed as a string, so for example
                // "12" parses back to 12.
                int.TryParse(keywordResponse.StringResult, out layerId);
            }
            catch
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                return 0;
            }

            return layerId;
        }

        /// <summary>
        ///     Build the list of command options for an image layer
        /// </summary>
        /// <param name="layers">the map image layers</param>
        /// <returns>the list of the image layer options</returns>
        private static List<string> BuildMapImageLayersCommandList(IReadOnlyCollection<AfcWebImageLayer> layers)
        {

            // Actions that apply to every selected layer at once; this list is returned when more
            // than one layer is selected.
            var globalOptions = new List<string>
            {
                VisibleKeywordName, DynamicKeywordName,
                TransparencyKeywordName, RemoveKeywordName,
                RedrawKeywordName,
            };
            //return early if more than one layer is selected
            if (layers.Count > 1) return globalOptions;

            // A single layer also gets Extract, Zoom and Sublayer-visibility, which work on one
            // layer only.
            var supportsSubLayers = new List<string>
            {
                VisibleKeywordName, DynamicKeywordName,
                TransparencyKeywordName, RemoveKeywordName,
                RedrawKeywordName, ExtractKeywordName,
                ZoomKeywordName, SublayerKeywordName
            };
            var supportsRasterFunctions = new List<string>
            {
                VisibleKeywordName, DynamicKeywordName,
                TransparencyKeywordName, RemoveKeywordName,
                RedrawKeywordName, ExtractKeywordName,
                ZoomKeywordName, SublayerKeywordName,
                ProcessingTemplateKeywordName
            };

            // Only the type of the first (and here only) layer decides which single-layer list is
            // returned.
            return layers.First() is AfcRasterServiceLayer ? supportsRasterFunctions : supportsSubLayers;
        }
        
        /// <summary>
        ///     Fetch the user selected point
        /// </summary>
        /// <param name="prompt">the user prompt</param>
        /// <returns>the point or null</returns>
        private static Point3d? FetchPoint(string prompt)
        {
            // The prompt text is used as given; no keywords are added, so only a point or a cancel
            // can be returned.
            var ppo = new PromptPointOptions(prompt);

            var ppr = Common.Active.Editor.GetPoint(ppo);
            if (ppr.Status == PromptStatus.OK)
            {
                // GetPoint returns coordinates in the current UCS, so the point is transformed by
                // that UCS matrix to get world coordinates.
                return ppr.Value.TransformBy(Common.Active.Editor.CurrentUserCoordinateSystem);
            }
            else
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                return null;
            }
        }

        /// <summary>
        ///     Fetch a user selected raster function from the list
        /// </summary>
        /// <param name="rasterLayer">the raster layer</param>
        /// <returns>the selected raster function or null</returns>
        private static async Task<string> FetchProcessingTemplateNameAsync(AfcRasterServiceLayer rasterLayer)
        {
            // A null layer returns null without printing a cancel message.
            if (rasterLayer == null) return null;

            // The layer is connected on demand, because the raster function list and the
            // permission flag are read below.
            if (!rasterLayer.IsConnected)
                await rasterLayer.ConnectAsync();

            // Checked again after connecting; a failed connection shows the layer's own error
            // message instead of a generic one.
            if (!rasterLayer.IsConnected)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(rasterLayer.ConnectErrorMessage);
                return null;
            }

            // Stops when the service does not permit raster functions, even if it lists some.
            if (!rasterLayer.AllowRasterFunction)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(
                    Strings.ImageryLayer_DisallowRasterFunction);
                return null;
            }

            // Takes the names of the layer's raster functions; a null list and an empty list are
            // both treated as having no templates.
            var rfInfoNames = rasterLayer.RasterFunctionInfos?.Select(rfInfo => rfInfo.Name);
            if (rfInfoNames == null || !rfInfoNames.Any())
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(
                    Strings.ImageryLayer_NoProcessingTemplates);
                return null;
            }

            using (var cmdHelper = new CommandHelper())
            {
                // if there's only one processing template prompt "Use Raster Function 'XXX'? [Yes | No] <Yes>;"
                if (rfInfoNames.Count() == 1)
                {
                    // A single template needs only a yes/no confirmation; answering no falls
                    // through to the cancel message at the end.
                    if (cmdHelper.PromptYesNo(rfInfoNames.First()))
                        return rfInfoNames.First();
                }
                else
                {
                    var pKeyOpts = new PromptKeywordOptions("") { AllowNone = false };
                    var index = 0;
                    // The running index makes each key unique even when names repeat, which
                    // ToDictionary needs; for example "None" and "Hillshade" become "0 - None" and
                    // "1 - Hillshade". Each value keeps the original, unsanitized name.
                    var keywordToRasterFunc = rfInfoNames.ToDictionary(x => $"{index++} - {x.SanitizeStringForPrompt()}",
                        x => x);

                    foreach (var key in keywordToRasterFunc.Keys)
                    {
                        // The same text is used as global name, local name and display name, so
                        // the typed keyword comes back unchanged in StringResult.
                        pKeyOpts.Keywords.Add(key, key, key);
                    }

                    // prompt: Specify a keyword [Item_1_num_-_Item_1_name | Item_2_num_-_Item_2_name]:
                    var keywordResponse = Common.Active.Editor.GetKeywords(pKeyOpts);
                    if (keywordResponse.Status == PromptStatus.OK)
                    {
                        // Returns the original name of the first key that contains the response,
                        // not the sanitized display text.
                        return keywordToRasterFunc.FirstOrDefault(pair => pair.Key.Contains(keywordResponse.StringResult))
                            .Value;
                    }
                }
            }

            // Reached when the single template is declined or when the keyword prompt does not end
            // OK.
            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
            return null;
        }

        /// <summary>
        ///     Fetch a user selected sub-layer from the list
        /// </summary>
        /// <param name="mapLayer">the parent layer</param>
        /// <returns>the selected layer or null</returns>
        private static AfcSubLayer FetchSublayer(AfcLayer mapLayer)
        {
            // A null or empty sublayer collection ends the prompt early with a message.
            var layers = mapLayer.SubLayers;
            if (layers == null || !layers.Any())
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.MapLayerCommands_NoSublayers);
                return null;
            }

            // Arbitrary input is allowed, so the loop below checks the typed text against the
            // sublayer ids collected in the dictionary.
            var pKeyOpts = new PromptKeywordOptions("")
            {
                Message = "",
                AllowArbitraryInput = true,
                AllowNone = false
            };
            // Maps each sublayer id, written as text, to its sublayer, covering nested sublayers
            // at every depth of the tree.
            var sublayerList = new Dictionary<string, AfcSubLayer>();
            foreach (var layer in layers)
            {
                BuildSublayerKeywords(layer, sublayerList, ref pKeyOpts);
            }

            // The list can still be empty when every top-level entry was null.
            if (pKeyOpts.Keywords.Count == 0)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.MapLayerCommands_NoSublayers);
                return null;
            }

            PromptResult keywordResponse;
            // Repeats until the input is a known id; a non-OK status ends with null and a cancel
            // message.
            do
            {
                pKeyOpts.AllowNone = false;
                keywordResponse = Common.Active.Editor.GetKeywords(pKeyOpts);
                if (keywordResponse.Status != PromptStatus.OK)
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                    return null;
                }
            } while (!sublayerList.ContainsKey(keywordResponse.StringResult));

            try
            {
                // The loop has already checked that this key exists in the dictionary.
                return sublayerList[keywordResponse.StringResult];
            }
            catch
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                return null;
            }
        }

        /// <summary>
        ///     Fetch a user selected transparency
        /// </summary>
        /// <returns>the transparency or -1</returns>
        private static int FetchTransparency()
        {
            // Limits the value to 0 through 100 and disallows negatives, so -1 can safely mark a
            // cancelled prompt for the caller.
            PromptIntegerOptions pIntOpts = new PromptIntegerOptions("")
            {
                Message = Strings.MapLayerCommands_TransparencyPrompt,
                AllowZero = true,
                AllowNegative = false,
                LowerLimit = 0,
                UpperLimit = 100
            };

            var pIntRes = Common.Active.Editor.GetInteger(pIntOpts);
            if (pIntRes.Status == PromptStatus.OK)
            {
                return pIntRes.Value;
            }
            else
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                return -1;
            }
        }

        /// <summary>
        ///     Handle the layer dynamic rendering/static image toggle command
        /// </summary>
        /// <param name="layerList">the map image layer list</param>
        private static void LayerDynamic(IEnumerable<AfcWebImageLayer> layerList)
        {
            // The prompt returns a nullable bool; null means the user cancelled, and then no layer
            // is changed.
            var dynamic = CommandHelper.PromptTrueFalse();
            if (dynamic == null) return;

            foreach (var layer in layerList)
            {
                // Only the flag is set on each layer; unlike the visibility and transparency
                // handlers, no redraw is requested here.
                layer.Dynamic = dynamic == true;
            }
        }

        /// <summary>
        ///     Handle the layer extract command
        /// </summary>
        /// <param name="mapLayer">the map layer</param>
        /// <param name="afaDoc">the document</param>
        private static void LayerExtract(AfcWebImageLayer mapLayer, AfaDocument afaDoc)
        {
            // The extract service takes an array, so the single layer is wrapped in one.
            AfaMapLayerService.Instance.ExtractLayer(afaDoc, new AfcWebImageLayer[] { mapLayer });
        }

        /// <summary>
        ///     Find features at a particular point.
        /// </summary>
        /// <param name="mapLayerId">the map layer id</param>
        /// <param name="afaDoc">the document</param>
        /// <param name="showInWindow">indicates whether the result should be parsed/shown in the window or command line</param>
        private static void LayerIdentify(int mapLayerId, AfaDocument afaDoc, bool showInWindow)
        {
            // Fails when the id resolves to something other than a map image layer, or to a layer
            // that is no longer connected.
            if (afaDoc.Map.GetLayer(mapLayerId) is not AfcMapImageLayer layer || !layer.IsConnected)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                return;
            }

            // Passes showInWindow so the service chooses where to show the results, in the window
            // or on the command line.
            AfaMapLayerService.IdentifyLayerAsync(Common.Active.AfaDoc, layer, showInWindow);
        }

        /// <summary>
        ///     Handle the processing template command.
        /// </summary>
        /// <param name="layer">the layer</param>
        /// <param name="afaDoc">the document</param>
        private static async Task LayerProcessingTemplateAsync(AfcRasterServiceLayer layer, AfaDocument afaDoc)
        {
            // Returns quietly when either argument is null, which includes a layer that failed the
            // cast in the dispatcher.
            if (layer == null || afaDoc == null) return;
            // Null covers a cancelled prompt, a failed connection, disallowed raster functions and
            // a layer with no templates; each already printed its own message.
            var rasterFunctionName = await FetchProcessingTemplateNameAsync(layer);
            if (rasterFunctionName == null)
                return;

            // Applies the chosen template name to the layer through the map layer service.
            AfaMapLayerService.Instance.SetProcessingTemplateName(afaDoc, layer, rasterFunctionName);
        }
        
        /// <summary>
        ///     Redraw a single layer
        /// </summary>
        /// <param name="layer">the layer</param>
        /// <param name="afaDoc">the document</param>
        private static async Task LayerRedrawAsync(AfcWebImageLayer layer, AfaDocument afaDoc)
        {
            // This single-layer overload is used after a sublayer change, so only the parent layer
            // is redrawn.
            if (afaDoc != null) await afaDoc.RedrawLayer(layer);
        }

        /// <summary>
        ///     Handle the layer redraw command
        /// </summary>
        /// <param name="layerList">the map layer list</param>
        private static async Task LayerRedrawAsync(IReadOnlyCollection<AfcWebImageLayer> layerList)
        {
            // Redraws the given layers together in the active document.
            await Common.Active.AfaDoc.RedrawLayers(layerList);
        }

        /// <summary>
        ///     Handle the layer removal command
        /// </summary>
        /// <param name="layerList">the map image layer list</param>
        private static void LayerRemove(IEnumerable<AfcWebImageLayer> layerList)
        {
            // Removes each layer in turn; no redraw is requested here.
            foreach (var layer in layerList)
            {
                Common.Active.AfaDoc.RemoveMapLayer(layer);
            }
        }

        /// <summary>
        ///     Handle the layer transparency set command
        /// </summary>
        /// <param name="layerList">the map image layer list</param>
        private static async Task LayerTransparencyAsync(IReadOnlyCollection<AfcWebImageLayer> layerList)
        {
            // FetchTransparency returns -1 only on cancel, so any negative value stops the
            // handler.
            var transparency = FetchTransparency();
            if (transparency < 0) return; // cancelled...

            // Only layers that were actually changed are collected, so the redraw below skips
            // disconnected ones.
            var modified = new List<AfcWebImageLayer>();
            foreach (var layer in layerList)
            {
                // A disconnected layer is reported by name and left unchanged, and the loop goes
                // on to the next layer.
                if (layer.IsConnected)
                {
                    Common.Active.AfaDoc.SetMapLayerTransparency(layer, transparency);
                    modified.Add(layer);
                    // The result message gets the layer name and the value, for example "Roads"
                    // with 40.
                    DisplayMessageService.CommandLineMessageService.WriteMessage(
                        string.Format(Strings.MapLayerCommands_TransparencySetResult, layer.Name, transparency));
                }
                else
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(
                        string.Format(Strings.MapLayerCommands_TransparencyFailOnDisconnectedLayer, layer.Name));
                }
            }

            // Runs even when no layer was changed, in which case the list passed in is empty.
            await LayerRedrawAsync(modified);
        }

        /// <summary>
        ///     Handle the layer visibility toggle command.
        /// </summary>
        /// <param name="layerList">the map layer list</param>
        private static async Task LayerVisibleAsync(IReadOnlyCollection<AfcWebImageLayer> layerList)
        {
            // A cancelled prompt returns null and nothing is changed or redrawn.
            var visible = CommandHelper.PromptTrueFalse();
            if (visible == null) return;

            foreach (var layer in layerList)
            {
                // The same visibility value is applied to every selected layer.
                Common.Active.AfaDoc.SetMapLayerVisibility(layer, visible == true);
            }
            // One redraw covers the whole selection after all visibility flags are set.
            await LayerRedrawAsync(layerList);
        }

        /// <summary>
        ///     Handle the layer zoom to extent command
        /// </summary>
        /// <param name="layer">the map image layer</param>
        private static void LayerZoom(AfcWebImageLayer layer)
        {
            // A null or disconnected layer prints a generic error instead of zooming.
            if (layer == null || !layer.IsConnected)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                return;
            }

            // Zooms the editor view to the layer's full extent.
            Common.Active.Editor.Zoom(layer.FullExtent);
        }

        /// <summary>
        /// Lets the user pick a sublayer of one map layer by id, asks for its new visibility and
        /// redraws the parent layer only when the value changes. A sublayer that is not a web image
        /// sublayer, or whose visibility cannot be changed, ends the command without a message.
        /// </summary>
        private static async Task SubLayerVisibilityAsync(AfcWebImageLayer mapImageLayer, AfaDocument afaDoc)
        {
            if (mapImageLayer == null) return;

            // FetchSublayer returns null on cancel, which also fails this type test and ends the
            // method.
            if (!(FetchSublayer(mapImageLayer) is AfcWebImageSubLayer mapImageSubLayer)) return;

            // A sublayer whose visibility is fixed ends the command quietly, before the user is
            // asked for a value.
            if (!mapImageSubLayer.CanChangeVisible) return;

            var visible = CommandHelper.PromptTrueFalse();
            if (visible == null) return;

            // Compares the current value with the nullable answer; when nothing would change, the
            // redraw is skipped.
            if (mapImageSubLayer.IsVisible == visible) return;

            mapImageSubLayer.IsVisible = visible == true;
            // Redraws only the parent layer so the sublayer change shows on screen.
            await LayerRedrawAsync(mapImageLayer, afaDoc);
        }
    }
}
