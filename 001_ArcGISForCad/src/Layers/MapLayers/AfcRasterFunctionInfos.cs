/*
 * Holds the name, description and help text of a raster function, filled either directly or from a
 * runtime rendering rule info.
 */
namespace ArcGISForCad.Layers.MapLayers
{
    public class AfcRasterFunctionInfos
    {
        public AfcRasterFunctionInfos(string name, string description, string help)
        {
            Name = name;
            Description = description;
            Help = help;
        }

        /// <summary>
        /// The rendering rule info must not be null, because its members are read directly.
        /// </summary>
        public AfcRasterFunctionInfos(Esri.ArcGISRuntime.Rasters.RenderingRuleInfo renderingRuleInfo)
        {
            Name = renderingRuleInfo.Name;
            Description = renderingRuleInfo.Description;
            Help = renderingRuleInfo.Help;
        }

        public string Description { get; }
        public string Help { get; }
        public string Name { get; }
    }
}
