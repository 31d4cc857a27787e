/*
 * Registers an AutoLISP function under two names that takes a feature layer name and returns the
 * names of that layer's sublayers as a Lisp list. Missing arguments, an unknown layer, a layer
 * without sublayers or any exception come back as a Lisp error value rather than an exception.
 */
#nullable enable

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.FeatureLayer;

/// <summary>
/// Subtype layer LSP commands.
/// </summary>
internal static class FeatureSubtypeLayerLspCommands
{
    [LispFunction("esri_subtype_names")]
    [LispFunction("esri_sublayer_names")]
    public static object? SubtypeNamesCommand(ResultBuffer argument)
    {
        try
        {
            if (argument == null)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
            }

            // Only the first argument is read; any later arguments are ignored.
            var currentArgument = argument.GetArgAt(0).Value;
            var shortFilePath = currentArgument.ToString()!;

            if (Active.Map.GetFeatureLayer(shortFilePath) is not AfcFeatureLayer layer)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
            }

            // A layer with no sublayers is reported as an error rather than as an empty list.
            if (layer.SubLayers.Count == 0)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_SubtypeNotFound);
            }

            // Always returns a list.
            var returnBuffer = new ResultBuffer().AddLispListBegin();

            foreach (var subtype in layer.SubLayers)
            {
                returnBuffer.AddLispString((string)subtype.Name);
            }

            return returnBuffer.AddLispListEnd();
        }
        catch (System.Exception ex)
        {
            // Exceptions are converted to a Lisp error so they never escape into the calling
            // AutoLISP code.
            return new ResultBuffer().AddLispErr(ex.Message);
        }
    }
}
