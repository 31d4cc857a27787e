using Autodesk.AutoCAD.DatabaseServices;

namespace ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer
{
	internal static class WebFeatureLayerUtils
	{
		/// <summary>
		/// Generating a random layer name is NOT sufficient as different random layer names
		/// can resolve to the same layer text for limited length random names.
		/// Thus, use the layer name and append with postfix until we find a non-existing layername.
		/// </summary>
		/// <param name="layerName"></param>
		/// <param name="layerTable"></param>
		/// <returns>unique CAD compatible layername</returns>
		public static string GenerateUniqueAutoCadLayerName(string layerName, LayerTable layerTable)
		{
			// The first candidate is the name unchanged; later candidates append 1, 2, 3 and so
			// on, so "Roads" becomes "Roads1" when "Roads" exists.
			var postFix = 0;
			var name = layerName + (postFix == 0 ? string.Empty : postFix.ToString());

			// The loop ends only when the layer table lacks the name.
			while (layerTable.Has(name))
			{
				postFix++;
				name = layerName + (postFix == 0 ? string.Empty : postFix.ToString());
			}

			return name;
		}
	}
}
