/*
 * Exposes the rotation of a block reference or a COGO point as a numeric attribute field. A read
 * opens the object through the caller's transaction and converts its rotation from radians to
 * degrees, rounded to four places. A write passes the incoming value to the EntityUtilities helper
 * that matches the object type. SupportsRotationProperty lets callers test an object by its DXF
 * class name before creating this field. Both directions catch exceptions and report failure as
 * null or false.
 */
namespace ArcGISForAutoCAD.Features
{
    using ArcGISForAutoCAD.Common;
    using ArcGISForCad.Layers.FeatureLayers.Interface;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.Civil.DatabaseServices;
    using System;

    internal class AfaRotationPropertyField : AfaPropertyField
    {
        public AfaRotationPropertyField(string name, Autodesk.AutoCAD.DatabaseServices.ObjectId objectId) : base(name, objectId)
        {
        }

        private static double RadiansToDegrees(double value)
        {
            // For example, π/2 radians gives 90, and 1 radian gives 57.2958.
            return Math.Round(value * 180 / Math.PI, 4);
        }

        public override System.IConvertible? GetAttributeValue(IAfcField fieldDef, Transaction transaction)
        {
            if (PropertyObjectId.IsErased)
            {
                return null;
            }
            try
            {
                var obj = transaction.GetObject(PropertyObjectId, OpenMode.ForRead);
                if (obj is BlockReference br)
                {
                    return RadiansToDegrees(br.Rotation);
                }
                if (obj is CogoPoint cogoPoint)
                {
                    return RadiansToDegrees(cogoPoint.MarkerRotation);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override bool SetPropertyFromAttribute(IConvertible? value, IAfcField fieldDef, Transaction transaction)
        {
            // A null value is refused here instead of clearing the rotation.
            if (PropertyObjectId.IsErased || value == null)
            {
                return false;
            }
            try
            {
                var obj = transaction.GetObject(PropertyObjectId, OpenMode.ForRead);
                if (obj is CogoPoint cogoPoint)
                {
                    EntityUtilities.ApplyCogoPointRotation(cogoPoint, value);
                    return true;
                }
                if (obj is not BlockReference br)
                    return false;

                EntityUtilities.ApplyBlockRotation(br, value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool SupportsRotationProperty(DBObject dbObject)
        {
            // These DXF names match the same two types, COGO point and block insert, that the read
            // and write methods handle.
            return dbObject.GetRXClass().DxfName == "AECC_COGO_POINT" || dbObject.GetRXClass().DxfName == "INSERT";
        }
    }
}
