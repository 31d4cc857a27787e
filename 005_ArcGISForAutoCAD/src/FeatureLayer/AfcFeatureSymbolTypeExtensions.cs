/*
 * Defines symbol-type enumeration values for feature layers. A base type holds the shared
 * Automatic value 0. The point types are Point 1, Block Reference 2 and COGO Point 3, and the line
 * type is Polyline 4. The parameterless constructors produce value 0 "Automatic". The point class
 * redeclares Automatic with new, so its Automatic is a point-typed instance.
 */
using ArcGISForCad.Common;
namespace ArcGISForAutoCAD.FeatureLayer
{
    public class AfaSymbolTypeEnum : ArcGISForCad.Common.Enumeration
    {
        public AfaSymbolTypeEnum(int value, InsensitiveComparisonString displayName) : base(value, displayName) { }
        public AfaSymbolTypeEnum() : base(0, "Automatic") { }
        public static readonly AfaSymbolTypeEnum Automatic = new AfaSymbolTypeEnum(0, "Automatic");
    }

    public class AfaPointSymbolTypeEnum : AfaSymbolTypeEnum
    {
        public AfaPointSymbolTypeEnum() { }
        public AfaPointSymbolTypeEnum(int value, InsensitiveComparisonString displayName) : base(value, displayName) { }
        public new static readonly AfaSymbolTypeEnum Automatic = new AfaPointSymbolTypeEnum(0, "Automatic");
        public static readonly AfaSymbolTypeEnum Point = new AfaPointSymbolTypeEnum(1, "Point");
        public static AfaSymbolTypeEnum Insert = new AfaPointSymbolTypeEnum(2, "Block Reference");
        public static AfaSymbolTypeEnum CogoPoint = new AfaPointSymbolTypeEnum(3, "COGO Point");
    }

    public class AfaLineSymbolTypeEnum : AfaSymbolTypeEnum
    {
        public AfaLineSymbolTypeEnum() : base(0, "Automatic") { }
        public AfaLineSymbolTypeEnum(int value, InsensitiveComparisonString displayName) : base(value, displayName) { }
        public static readonly AfaSymbolTypeEnum Polyline = new AfaLineSymbolTypeEnum(4, "Polyline");
    }
}
