/*
 * Small typed pairs used by the tracker, each a GenericRecord with named accessors over Item1 and
 * Item2: field label, subtype-to-layer and object-to-feature links. A GenericBictionary subclass
 * adds lookups between subtype values and layer ids in both directions. A struct holds a feature's
 * upload error text.
 */
using System;
using System.Collections.Generic;
using ArcGISForAutoCAD.Common;
using Autodesk.AutoCAD.DatabaseServices;

namespace ArcGISForAutoCAD.FeatureLayer.Tracker
{
    public class FieldLabelRecord : GenericRecord<string, ObjectId>
    {
        public FieldLabelRecord(string fieldName, ObjectId labelId)
            : base(fieldName, labelId)
        {
        }

        public ObjectId LabelId
        {
            get { return Item2; }
        }

        public string FieldName
        {
            get { return Item1; }
        }

        /// <summary>
        /// Sentinel with an empty field name and a null label id.
        /// </summary>
        public static FieldLabelRecord Empty = new FieldLabelRecord(string.Empty, ObjectId.Null);
    }


    public class SubtypeLayerRecord : GenericRecord<IConvertible, ObjectId>
    {
        public SubtypeLayerRecord(IConvertible subtypeValue, ObjectId objectId)
            : base(subtypeValue, objectId)
        {
        }

        public ObjectId LayerId
        {
            get { return Item2; }
        }

        public IConvertible SubtypeValue
        {
            get { return Item1; }
        }
    }

    /// <summary>
    /// Loads every given record at construction; GetLayerId and GetSubtypeValue pass the key
    /// straight to ForwardQuery or BackwardQuery.
    /// </summary>
    public class SubtypeLayerRecordsManager : GenericBictionary<IConvertible, ObjectId>
    {
        public SubtypeLayerRecordsManager(IEnumerable<SubtypeLayerRecord> records)
        {
            Add(records);
        }

        public IConvertible GetSubtypeValue(ObjectId layerId)
        {
            return BackwardQuery(layerId);
        }

        public ObjectId GetLayerId(IConvertible subtypeValue)
        {
            return ForwardQuery(subtypeValue);
        }
    }

    internal struct WebFeatureErrorRecord
    {
        internal long FeatureId { get; }
        internal string ErrorMessage { get; }

        public WebFeatureErrorRecord(long featureId, string errorMessage)
        {
            FeatureId = featureId;
            ErrorMessage = errorMessage;
        }

        public override string ToString()
        {
            // A feature id of -1 marks an error with no feature, so only the message is shown;
            // otherwise for example "17 - message".
            if (FeatureId == -1)
            {
                return ErrorMessage;
            }

            return $"{FeatureId} - {ErrorMessage}";
        }
    }

    public class WebFeatureRecord : GenericRecord<ObjectId, long>
    {
        public WebFeatureRecord(ObjectId objectId, long featureId)
            : base(objectId, featureId)
        {
        }

        public ObjectId ObjectId
        {
            get { return Item1; }
        }

        public long GisFeatureId
        {
            get { return Item2; }
        }

        /// <summary>
        /// Sentinel pairing a null object id with feature id -1.
        /// </summary>
        public static WebFeatureRecord Empty = new WebFeatureRecord(ObjectId.Null, -1);
    }
}
