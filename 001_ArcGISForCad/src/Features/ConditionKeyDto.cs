using System;

namespace ArcGISForCad.Features
{
    /// <summary>
    /// Describes a property a condition can test: its code (e.g. DXF group code 8), the name shown
    /// for it and the type of its values.
    /// </summary>
    public class ConditionKeyDto
    {
        public IConvertible Code { get; set; }

        public string DisplayName { get; set; }

        public TypeCode ValueTypeCode { get; set; }

        /// <summary>
        /// Whether the user may change conditions on this property.
        /// </summary>
        public bool IsEditable { get; set; }
    }
}
