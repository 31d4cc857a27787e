using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;

namespace IndoorsForAutoCAD.Common
{
    /// <summary>
    /// Builds and reads the result buffers of LISP calls; each Add returns the same buffer.
    /// </summary>
    public static class CADLISPExtension
    {
        public static ResultBuffer AddTypedValue(this ResultBuffer rb, TypedValue value)
        {
            rb.Add(value);
            return rb;
        }

        public static ResultBuffer AddRange(this ResultBuffer rb, IEnumerable<TypedValue> values)
        {
            foreach (var value in values)
                rb.Add(value);
            return rb;
        }

        public static ResultBuffer AddLispString(this ResultBuffer rb, string text) => rb.AddTypedValue(new TypedValue((int)LispDataType.Text, text));

        public static ResultBuffer AddLispListBegin(this ResultBuffer rb) => rb.AddTypedValue(new TypedValue((int)LispDataType.ListBegin));

        public static ResultBuffer AddLispListEnd(this ResultBuffer rb) => rb.AddTypedValue(new TypedValue((int)LispDataType.ListEnd));

        /// <summary>
        /// Adds (key . value).
        /// </summary>
        public static ResultBuffer AddDottedPair(this ResultBuffer rb, LispDataType keyType, object key, LispDataType valueType, object value)
        {
            return rb.AddLispListBegin().AddTypedValue(new TypedValue((int)keyType, key)).AddTypedValue(new TypedValue((int)valueType, value))
                .AddTypedValue(new TypedValue((int)LispDataType.DottedPair));
        }

        public static int GetCount(this ResultBuffer rb) => rb.AsArray().Length;

        public static TypedValue GetArgAt(this ResultBuffer rb, int index) => rb.AsArray()[index];

        /// <summary>
        /// A reply is nil when it is empty or starts with nil, as an error reply (nil ("Error" . text)) does.
        /// </summary>
        public static bool IsNil(this ResultBuffer rb)
        {
            var values = rb.AsArray();
            return values.Length == 0 || values[0].TypeCode == (short)LispDataType.Nil;
        }

        /// <summary>
        /// Reads the (key . value) pairs of a reply, e.g. (("NAME" . "Units") ("GEOMTYPE" . "Polyline")),
        /// keys ignoring case.
        /// </summary>
        public static Dictionary<string, object> ToDictionary(this ResultBuffer rb)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var pair = new List<object>();
            foreach (var value in rb.AsArray())
            {
                if (value.TypeCode == (short)LispDataType.ListBegin)
                {
                    pair.Clear();
                }
                else if (value.TypeCode == (short)LispDataType.DottedPair || value.TypeCode == (short)LispDataType.ListEnd)
                {
                    if (pair.Count == 2)
                        result[pair[0].ToString()] = pair[1];
                    pair.Clear();
                }
                else
                {
                    pair.Add(value.Value);
                }
            }
            return result;
        }
    }
}
