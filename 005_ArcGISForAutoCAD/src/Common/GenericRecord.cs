using System;

namespace ArcGISForAutoCAD.Common
{
    /// <summary>
    /// An immutable pair; subclasses give Item1 and Item2 meaningful names.
    /// </summary>
    public class GenericRecord<T1, T2> : Tuple<T1, T2>
    {
        public GenericRecord(T1 item1, T2 item2) : base(item1, item2)
        {
        }
    }
}
