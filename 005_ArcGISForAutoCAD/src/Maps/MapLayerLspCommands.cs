using System;
using System.Linq;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Services;
using ArcGISForCad.Common;
using ArcGISForCad.App;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.MapLayers;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.Threading;
namespace ArcGISForAutoCAD.Maps
{
    /// <summary>
    /// Each LispFunction here takes a ResultBuffer of AutoLISP arguments and returns a ResultBuffer
    /// holding a value, T, or nil with a message; exceptions are caught and turned into that
    /// nil-with-message form.
    /// </summary>
    internal static class MapLayerLspCommands
    {         
        #region Map Layers

        /// <summary>
        /// esri_mapLayer_add [string:url] 
        /// parameters: [string:url] base url of the map service rest endpoint
        /// parameters: [int:transparency] optional transparency parameter, between 0 and 100
        /// </summary>
        /// <param name="arguments">(string:url)</param>
        /// <returns> (int:mapLayerId) |
        /// (nil (msg Invalid argument count)) | 
        /// (nil (msg Invalid '&lt;argument&gt;') | 
        /// (nil (msg Network connection required)) | 
        /// (nil (msg on Error Adding Layer)) </returns>
        [LispFunction("esri_mapLayer_add")]
        public static ResultBuffer MapLayerAdd(ResultBuffer arguments)
        {
            if (arguments == null)
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

            if (!Active.Session.NetworkAvailable)
            {
                return new ResultBuffer().AddLispErr(Strings.Command_RequiresNetworkConnection);
            }

            try
            {
                ResultBuffer retList = new ResultBuffer();
                if (!arguments.HasValidArgumentCount(1, retList))
                    return retList;

                if (!arguments.HasValidTextArgument(0, retList))
                    return retList;

                var serviceUrl = arguments.GetArgAt(0).Value;
                var url = serviceUrl.ToString();

                if (!CommandHelper.VerifyUrl(url))
                    return retList.AddLispErr(Strings.Error_InvalidUrl);
                int transparency = 30; // default transparency;
                // Transparency is read as a named optional argument and stays 30 when absent; per
                // the summary it is expected in 0 to 100.
                arguments.GetIntegerArgAt("Transparency", ref transparency);
                  // Create the AfcWebImageLayer
                    var createLayerTask = System.Threading.Tasks.Task.Run(() => { return CreateMapLayer(url, transparency); });
                    // Blocking on Result keeps the command synchronous so a layer id can be
                    // returned; the work runs on a pool thread through Task.Run, so awaits inside
                    // CreateMapLayer don't need the blocked calling thread.
                    AfcWebImageLayer newLayer = createLayerTask.Result;
                    if (newLayer == null)
                        return retList.AddLispErr(Strings.MapLayerCommands_Error_adding_layer);

                    // Get the last layer id and then add the layer
                    var lastLayerId = Active.AfaDoc.Map.LastLayerId + 1;
                    // The add runs on a pool thread through Task.Run and is waited on, so the layer
                    // exists before control returns to LISP and add failures reach the catch.
                    System.Threading.Tasks.Task.Run(() => Active.AfaDoc.AddWebImageLayer(newLayer)).GetAwaiter().GetResult();
                    return retList.AddLispInt(lastLayerId);
                
            }
            catch (System.Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Unlike esri_mapLayer_add, this returns T once the URL passes validation, without waiting
        /// for the layer; a later failure to create or add the layer is not reported to the caller.
        /// </summary>
        [LispFunction("esri_mapLayer_addasync")]
        public static ResultBuffer MapLayerAddAsync(ResultBuffer arguments)
        {
            //fire and forget command
            if (arguments == null)
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

            if (!Active.Session.NetworkAvailable)
            {
                return new ResultBuffer().AddLispErr(Strings.Command_RequiresNetworkConnection);
            }

            try
            {
                ResultBuffer retList = new ResultBuffer();
                if (!arguments.HasValidArgumentCount(1, retList))
                    return retList;

                if (!arguments.HasValidTextArgument(0, retList))
                    return retList;

                var url = arguments.GetArgAt(0).Value.ToString();

                if (!CommandHelper.VerifyUrl(url))
                    return new ResultBuffer().AddLispErr(Strings.Error_InvalidUrl);
                int transparency = 30; // default transparency;
                arguments.GetIntegerArgAt("Transparency", ref transparency);
                //fire and forget 
               AddMapImageLayer(url, transparency);
                return new ResultBuffer().AddLispT();
            }
            catch (System.Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        [LispFunction("esri_webLayer_add")]
        public static ResultBuffer LayerAddAsync(ResultBuffer arguments)
        {
            if (arguments == null)
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
            ResultBuffer retList = new ResultBuffer();
            if (!Active.Session.NetworkAvailable)
            {
                return retList.AddLispErr(Strings.Command_RequiresNetworkConnection);
            }

            try
            {
                
                if (!arguments.HasValidArgumentCount(1, retList))
                    return retList;

                if (!arguments.HasValidTextArgument(0, retList))
                    return retList;
                
                var serviceUrl = arguments.GetArgAt(0).Value;
                var url = serviceUrl.ToString();

                if (!CommandHelper.VerifyUrl(url))
                    return retList.AddLispErr(Strings.Error_InvalidUrl);


                // CreateAfcLayers may return several layers for one URL; they are split by type
                // below so feature and image layers go through their own add paths.
                var layersTask = System.Threading.Tasks.Task.Run(() =>
                    AfcLayer.CreateAfcLayers(url, Active.AfaDoc.DomainCollection, Active.AfaDoc.FeatureLayerPropertyTemplateCollection));

                AfcLayerCollection layers = layersTask.Result;
                // Both null and an empty collection mean nothing usable was found at the URL.
                if (layers == null || !layers.Any())
                {
                    return retList.AddLispErr(Strings.AddDataByUrl_UnableToAddDataByUrl);
                }

                var featureLayers = new AfcLayerCollection(layers.OfType<AfcWebFeatureLayer>());
                var rasterLayers = new AfcLayerCollection(layers.OfType<AfcWebImageLayer>());
                // The add tasks are not awaited, so T is returned before the layers are in the
                // drawing and errors during the add don't reach this catch.
                if (featureLayers.Any())
                {
                    // fire and  forget 
                    Active.AfaDoc.AddWebFeatureLayers(featureLayers, null).ConfigureAwait(continueOnCapturedContext: true);
                }


                if (rasterLayers.Any())
                    // fire and forget
                   Active.AfaDoc.AddWebImageLayers(rasterLayers).ConfigureAwait(continueOnCapturedContext: true);

                // This call is not awaited either; the command does not wait for credentials to
                // refresh.
                AfcSession.PortalManager.UpdatePortalCredentialsFromCacheAsync();
                
                return retList.AddLispT();
            }
            catch (System.Exception ex)
            {
                retList.AddLispErr(ex.Message);
            }
            return retList;
        }
        /// <summary>
        /// Extracts the current extent of the map layer and generates an image for it.
        /// parameters: [int:mapLayerId]  id of the image layer
        /// parameters: [string:imagePath] path where the image will be generated.
        /// </summary>
        /// <param name="arguments">(int:mapLayerId, string:imagePath)</param>
        /// <returns>nil (msg Invalid layer id) | 
        /// nil (Unable to extract image) | 
        /// t</returns>
        [LispFunction("esri_mapLayer_extract")]
        public static ResultBuffer MapLayerExtract(ResultBuffer arguments)
        {
            if (arguments == null)
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

            var retList = new ResultBuffer();
            try
            {
                var args = arguments.AsArray();
                // Only the count is checked here; GetMapLayerId below also checks the count
                // through HasValidArgumentCount(1, ...), and any message it writes to retList
                // stays in the buffer ahead of the error added on -1.
                if (args.Length < 2)
                    return retList.AddLispErr(Strings.LispError_MissingArgumentGeneric);


                var id = GetMapLayerId(arguments, retList);
                if (id == -1)
                    return retList.AddLispErr(Strings.MapLayerCommands_NoItemSelected);


                // The second argument is taken as the output path whatever its LISP type; only
                // null or empty text is rejected.
                var filePath = args[1].Value.ToString();
                if (System.String.IsNullOrEmpty(filePath))
                    return retList.AddLispErr(Strings.LispError_MissingArgumentGeneric);

                // The as-cast means an id that exists but belongs to a non-image layer is reported
                // the same way as a missing id.
                var mapLayer = Active.Map.GetLayer(id) as AfcWebImageLayer;
                if (mapLayer == null)
                    return retList.AddLispErr(Strings.MapLayerCommands_NoItemSelected);

                var result = AfaMapLayerService.GenerateRasterImage(Active.AfaDoc, mapLayer, filePath);

                
                if (!result)
                {
                    return retList.AddLispErr(Strings.LispError_GenericError);
                }                
                return retList.AddLispT();
            }
            catch (System.Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// returns the properties of the specified map layer.
        /// parameters: [int:mapLayerId] the id of a map layer
        /// </summary>
        /// <param name="arguments">(int:mapLayerId)</param>
        /// <returns> (list: {[keyword] value})| 
        /// nil (msg Invalid argument count) | 
        /// nil (msg mapLayerId not found)</returns>
        [LispFunction("esri_mapLayer_get")]
        public static ResultBuffer MapLayerGet(ResultBuffer arguments)
        {
            if (arguments == null)
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

            var retList = new ResultBuffer();

            try
            {
                var id = GetMapLayerId(arguments, retList);
                if (id == -1)
                    return retList.AddLispErr(Strings.MapLayerCommands_NoItemSelected);

                var mapLayer = Active.Map.GetLayer(id) as AfcWebImageLayer;
                if (mapLayer == null)
                    return retList.AddLispErr(Strings.MapLayer_NotFound);

                var properties = mapLayer.GetProperties(Active.AfaDoc);
                // An empty property set adds an error but doesn't return, so the caller gets the
                // message with nothing after it.
                if (properties.Count == 0)
                    retList.AddLispErr(Strings.MapLayerCommands_No_properties);

                // Two keys hold collections and need their own list encoders; every other property
                // goes out as a keyed value.
                foreach (var property in properties)
                    switch (property.Key)
                    {
                        case "DatumTransformations":
                            retList.AddDatumTransformations(property.Value as System.Collections.Generic.IEnumerable<AfcDatumTransformation>);
                            break;
                        case "ProcessingTemplateNames":
                            retList.AddListOfString("ProcessingTemplateNames", property.Value as System.Collections.Generic.IEnumerable<string>);
                            break;
                        default:
                            retList.AddLispKeyedValue(property.Key, property.Value);
                            break;
                    }
            }
            catch (System.Exception ex)
            {
                retList.AddLispErr(ex.Message);
            }
            return retList;
        }


        /// <summary>
        /// Removes the specified map layer
        /// </summary>
        /// <param name="arguments">(int:mapLayerId)</param>
        /// <returns>t | 
        /// nil (msg Invalid argument count) | 
        /// nil (msg mapLayerId not found) </returns>
        [LispFunction("esri_mapLayer_remove")]
        public static ResultBuffer MapLayerRemove(ResultBuffer arguments)
        {
            if (arguments == null)
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

            var retList = new ResultBuffer();
            try
            {
                var id = GetMapLayerId(arguments, retList);
                if (id == -1)
                    return new ResultBuffer().AddLispErr(Strings.MapLayer_NotFound);

                var mapLayer = Active.Map.GetLayer(id) as AfcWebImageLayer;
                if (mapLayer == null)
                    return new ResultBuffer().AddLispErr(Strings.MapLayer_NotFound);

                var success = Active.AfaDoc.RemoveMapLayer(mapLayer);
                if (!success)
                    retList.AddLispErr(Strings.MapLayerCommands_UnableToRemoveLayer);

                // T is added only when no error was written, so the result is either T or an
                // error, never both.
                if (retList.GetCount() == 0)
                    retList.AddLispT();
            }
            catch (System.Exception ex)
            {
                retList.AddLispErr(ex.Message);
            }

            return retList;
        }

        /// <summary>
        /// Sets the specified values for this map layer.
        /// parameters: [int:mapLayerId] It is also optionally possible to specify any flags or
        /// parameters: [int:Transparency] transparency [0-100]%
        /// parameters: [bool:Visibility]  Visible TRUE,FALSE
        /// parameters: [bool:Dynamic]  image or tiled layer,TRUE,FALSE
        /// parameters: [string:ProcessingTemplate] 
        /// </summary>
        /// <param name="arguments">(int:mapLayerId,flags | [string:Transparency] |[bool:Visibility]| [Dynamic] |[string:ProcessingTemplate])</param>
        /// <returns>nil (msg \[ERROR_MSG\]) | 
        /// t </returns>
        [LispFunction("esri_mapLayer_set")]
        public static ResultBuffer MapLayerSet(ResultBuffer arguments)
        {
            if (arguments == null)
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

            ResultBuffer retList = new ResultBuffer();
            if (!Active.Session.NetworkAvailable)
            {
                return retList.AddLispErr(Strings.Command_RequiresNetworkConnection);
            }

            try
            {
                // The -1 result is not checked here; the GetLayer lookup below is what rejects a
                // bad id.
                var id = GetMapLayerId(arguments, retList);

                var mapLayer = Active.Map.GetLayer(id) as AfcWebImageLayer;
                if (mapLayer == null)
                    return new ResultBuffer().AddLispErr(Strings.MapLayer_NotFound);

                // Each setting is optional and applied on its own; a failure adds an error but the
                // remaining settings are still tried, so several errors can come back together.
                var transparency = arguments.GetArgAt("Transparency");
                var visibility = arguments.GetArgAt("Visibility");
                var dynamic = arguments.GetArgAt("Dynamic");
                var processingTemplate = arguments.GetArgAt("ProcessingTemplate");

                if (transparency != null)
                {
                    // Convert.ToInt32 and Convert.ToBoolean throw on values they can't convert;
                    // the catch then reports the message, and settings applied before that point
                    // stay applied.
                    if (!Active.AfaDoc.SetMapLayerTransparency(mapLayer, Convert.ToInt32(transparency)))
                    {
                        retList.AddLispErr(Strings.MapLayerCommands_TransparencyError);
                    }
                }

                if (visibility != null)
                {
                    if (!Active.AfaDoc.SetMapLayerVisibility(mapLayer, Convert.ToBoolean(visibility)))
                    {
                        retList.AddLispErr(Strings.MapLayerCommands_VisibilityError);
                    }
                }

                if (dynamic != null)
                {
                    if (!Active.AfaDoc.SetMapLayerDynamic(mapLayer, Convert.ToBoolean(dynamic)))
                    {
                        retList.AddLispErr(Strings.MapLayerCommands_DynamicError);
                    }
                }
                if (processingTemplate != null)
                {
                    // A processing template only applies to raster service layers; for other image
                    // layers it is ignored silently and no error is added.
                    var rasterLayer = mapLayer as AfcRasterServiceLayer;
                    if(rasterLayer!= null)
                    {
                        rasterLayer.ProcessingTemplateName = processingTemplate.ToString();
                        // The viewport is redrawn explicitly so the new template takes effect in
                        // the drawing.
                        Active.AfaDoc.RedrawCurrentViewport(new[] { rasterLayer});
                    }

                    
                }

                if (retList.GetCount() == 0)
                    retList.AddLispT();
            }
            catch (System.Exception ex)
            {
                retList.AddLispErr(ex.Message);
            }
            return retList;
        }

        /// <summary>
        /// Returns a list of all the map layers in a format that can be used with (mapLayer:get).
        /// </summary>
        /// <param name="arguments">()</param>
        /// <returns> (list: {[keyword] value}) |
        /// (nil msg no layers)</returns>
        [LispFunction("esri_mapLayers")]
        public static ResultBuffer MapLayersList(ResultBuffer arguments)
        {
            var retList = new ResultBuffer();
            try
            {
                if (!Active.Map.WebImageLayers.Any())
                    return retList.AddLispErr(Strings.MapLayerCommands_No_layers);

                // The layers are wrapped in one list of (layerId . name) pairs, so an id can be
                // passed back to the other commands.
                retList.AddLispListBegin();
                foreach (var mapLayer in Active.Map.WebImageLayers)
                    retList.AddLispKeyedValue(mapLayer.LayerId, mapLayer.Name);
                retList.AddLispListEnd();
            }
            catch (System.Exception ex)
            {
                retList.AddLispErr(ex.Message);
            }
            return retList;
        }
        /// <summary>
        /// Returns the new layer id, or -1 when the service properties could not be read and no
        /// layer was built.
        /// </summary>
        private static async System.Threading.Tasks.Task<int> AddMapImageLayer(string url, int transparency)
        {
            AfcWebImageLayer newLayer = await AfcWebImageLayer.CreateWebImageLayerAsync(url);
            // Make sure we didn't get into trouble getting the map service properties
            if (newLayer == null)
            {
                return -1;
            }

            newLayer.Transparency = transparency;

            await Active.AfaDoc.AddWebImageLayer(newLayer);
            return newLayer.LayerId;
        }
        
        /// <summary>
        /// Only builds the layer and sets its transparency; adding it to the document is left to
        /// the caller, which checks for null.
        /// </summary>
        private static async System.Threading.Tasks.Task<AfcWebImageLayer> CreateMapLayer
        (
            string url,
            int transparency
        )
        {
            AfcWebImageLayer newLayer = await AfcWebImageLayer.CreateWebImageLayerAsync(url);
            // Make sure we didn't get into trouble getting the map service properties
            if (newLayer == null)
            {
                return null;
            }
            // set the transparency
            newLayer.Transparency = transparency;

            return newLayer;
        }
        /// <summary>
        /// Helper function to validate the argument containing the id of the map layer.
        /// parameters: [int:mapLayerId] the id of a map layer
        /// parameters: [ResultBuffer:retList] Result buffer containing an error string "Invalid argument count" or the error generated when searching for the map layer 
        /// </summary>
        /// <param name="arguments">(int:mapLayerId)</param>
        /// <param name="retList">Result buffer containing an error string "Invalid argument count" or the error generated when searching for the map layer </param>
        /// <returns>(returns the layerid of the map layer specified through the passed arguments | -1 | sets a ResultBuffer with the appropriate error message to retList that can be returned when the function does not return a valid mapLayerId)</returns>
        private static int GetMapLayerId(ResultBuffer arguments, ResultBuffer retList)
        {
            // Returns -1 on any failure; only an exception writes its message to retList, while
            // count errors are written by HasValidArgumentCount.
            try
            {
                if (!arguments.HasValidArgumentCount(1, retList))
                    return -1;

                int id = -1;
                var args = arguments.ToList();
                // Only the first element that isn't a list-begin marker decides the result: a 16-
                // or 32-bit integer gives the id, and anything else gives -1.
                foreach (var arg in args)
                {
                    if (arg.TypeCode == (int)LispDataType.ListBegin) // list begin | skipped
                        continue;

                    else if (arg.TypeCode == (int)LispDataType.Int32)
                        return Convert.ToInt32(arg.Value);

                    else if (arg.TypeCode == (int)LispDataType.Int16)
                        return Convert.ToInt32(arg.Value);
                    else
                        return -1;
                }
                // Reached only when every element is a list-begin marker, and then -1 is returned.
                return id;
            }
            catch(System.Exception ex)
            {
                retList.AddLispErr(ex.Message);
                return -1;
            }
        }
        #endregion Map Layers
    }
}
