/*
 * Base for a named attribute field backed by one drawing object. It pairs a field name with an
 * ObjectId. The default read returns null and the default write returns false, so only subclasses
 * that override both methods expose a real property.
 */
using System;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using Autodesk.AutoCAD.DatabaseServices;
namespace ArcGISForAutoCAD.Features
{
    using ArcGISForAutoCAD.Common;
    using ArcGISForCad.Common;
    using ArcGISForCad.Layers.FeatureLayers.Interface;
    using System;

    internal class AfaPropertyField
    {
        protected AfaPropertyField(string name, Autodesk.AutoCAD.DatabaseServices.ObjectId objectId)
        {
            Name = (InsensitiveComparisonString)name;
            PropertyObjectId = objectId;
        }

        public InsensitiveComparisonString Name { get; set; }

        public ObjectId PropertyObjectId { get; set; }

        /// <summary>
        /// Both read and write take the caller's Transaction, and the subclasses open
        /// PropertyObjectId through it.
        /// </summary>
        public virtual System.IConvertible? GetAttributeValue(IAfcField fieldDef, Transaction transaction)
        {
            return null;
        }

        public virtual bool SetPropertyFromAttribute(IConvertible? value, IAfcField fieldDef, Transaction transaction)
        {
            return false;
        }
    }
}
