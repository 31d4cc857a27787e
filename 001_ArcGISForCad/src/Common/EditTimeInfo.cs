using ArcGISForCad.Rest.FeatureService;

namespace ArcGISForCad.Common
{
    /// <summary>
    /// Whether a layer's service tracks edits; True and AllFieldsSupported (also
    /// SupportsLiveEditTracking) mean that an edit date field is kept.
    /// </summary>
    public enum EditTrackingCapabilities
    {
        Unknown = 0,
        False = 1,
        NoneSupported = False,
        True = 2,
        AllFieldsSupported = True,
        SupportsLiveEditTracking = True
    }

    /// <summary>
    /// The edit tracking of a web feature layer: its capability, the field holding the last edit
    /// date and the last edit time found (milliseconds since 1970, -1 when not determined).
    /// </summary>
    public class EditTimeInfo
    {
        public EditTimeInfo(EditTrackingCapabilities capability, FeatureServiceLayerProperties layerProperties)
            : this(capability, layerProperties?.EditFieldsInfo?.EditDateField, -1L)
        {
        }

        public EditTimeInfo(EditTrackingCapabilities capability, string editTimeFieldName, long lastEditTime)
        {
            EditTrackingCapability = capability;
            EditTimeFieldName = editTimeFieldName;
            LastEditTime = lastEditTime;
        }

        public EditTrackingCapabilities EditTrackingCapability { get; }

        public string EditTimeFieldName { get; }

        public long LastEditTime { get; set; }
    }
}
