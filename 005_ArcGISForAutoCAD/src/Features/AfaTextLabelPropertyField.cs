namespace ArcGISForAutoCAD.Features
{
    using ArcGISForCad.Common;
    using ArcGISForCad.Layers.FeatureLayers.Interface;

    /// <summary>
    ///     Readonly view of MText and DBText as a string attribute
    /// </summary>
    internal class AfaTextLabelPropertyField : AfaTextValuePropertyField
    {
        public AfaTextLabelPropertyField(InsensitiveComparisonString name, Autodesk.AutoCAD.DatabaseServices.ObjectId objId) : base(name, objId)
        { }
    }
}
