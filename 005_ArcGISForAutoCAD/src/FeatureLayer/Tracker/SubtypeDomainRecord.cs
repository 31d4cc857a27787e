/*
 * Pairs a subtype field name with its subtype records manager, holding both in the generic base
 * record's two slots.
 */
namespace ArcGISForAutoCAD.FeatureLayer.Tracker
{
    public class SubtypeDomainRecord : Common.GenericRecord<string, SubtypeLayerRecordsManager>
    {
        public SubtypeDomainRecord(string subtypeFieldName, SubtypeLayerRecordsManager subtypeDomain)
            : base(subtypeFieldName, subtypeDomain)
        {
        }

        /// <summary>
        /// Item1 holds the field name given first to the constructor.
        /// </summary>
        public string SubtypeFieldName => Item1;

        public SubtypeLayerRecordsManager SubtypeLayerRecordsManager => Item2;

        /// <summary>
        /// One shared instance holds an empty field name and a manager built from an empty
        /// collection.
        /// </summary>
        public static readonly SubtypeDomainRecord
            Empty = new SubtypeDomainRecord(string.Empty, new SubtypeLayerRecordsManager([]));
    }
}
