/*
 * Extension helpers that write and read AutoCAD ResultBuffer entries for LISP-facing commands. The
 * Add-style methods append TypedValue entries and return the same buffer, so calls can be chained.
 * The readers count, index, filter or convert entries. ToDictionary walks a flat buffer of
 * list-begin, list-end and dotted-pair markers and gathers each group's values;
 * ConsumeGroupedValue then turns a group into a key and one value, a Point2d or a Point3d. The
 * validation helpers report errors by appending a pair through AddLispErr to a results buffer
 * instead of throwing. The datum transformation writers nest lists by closing every ListBegin they
 * open.
 */
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using Exception = System.Exception;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    public static class ResultBufferExtension
    {
        /// <summary>
        /// Wraps the code, and the value where one is given, in a TypedValue and appends it, so new
        /// ResultBuffer().Add(LispDataType.ListBegin).Add(LispDataType.Text, "Name") builds two
        /// entries in one expression.
        /// </summary>
        public static ResultBuffer Add(this ResultBuffer rb, int typeCode)
        {
            rb.Add(new TypedValue(typeCode));
            return rb;
        }

        public static ResultBuffer Add(this ResultBuffer rb, int typeCode, object value)
        {
            rb.Add(new TypedValue(typeCode, value));
            return rb;
        }

        /// <summary>
        /// The LispDataType and DxfCode overloads only cast the enum to its integer code, so they
        /// add the same entry as the int overloads.
        /// </summary>
        public static ResultBuffer Add(this ResultBuffer rb, LispDataType type)
        {
            rb.Add(new TypedValue((int)type));
            return rb;
        }

        public static ResultBuffer Add(this ResultBuffer rb, LispDataType type, object value)
        {
            rb.Add(new TypedValue((int)type, value));
            return rb;
        }

        public static ResultBuffer Add(this ResultBuffer rb, DxfCode type)
        {
            rb.Add(new TypedValue((int)type));
            return rb;
        }

        public static ResultBuffer Add(this ResultBuffer rb, DxfCode type, object value)
        {
            rb.Add(new TypedValue((int)type, value));
            return rb;
        }

        /// <summary>
        /// Copies every entry of src in order. A null src leaves rb unchanged, whereas the array
        /// and sequence overloads below throw ArgumentNullException.
        /// </summary>
        public static ResultBuffer AddRange(this ResultBuffer rb, ResultBuffer src)
        {
            if (src == null)
                return rb;

            var enumerator = src.GetEnumerator();
            while (enumerator.MoveNext())
            {
                TypedValue v = enumerator.Current;
                rb.Add(v);
            }

            return rb;
        }

        public static ResultBuffer AddRange(this ResultBuffer rb, params TypedValue[] src)
        {
            if (src == null)
                throw new ArgumentNullException();

            foreach (TypedValue typedValue in src)
                rb.Add(typedValue);

            return rb;
        }

        public static ResultBuffer AddRange(this ResultBuffer rb, IEnumerable<TypedValue> src)
        {
            if (src == null)
                throw new ArgumentNullException();

            foreach (TypedValue typedValue in src)
                rb.Add(typedValue);

            return rb;
        }

        /// <summary>
        /// Writes the LISP truth values, T for true and nil for false, so a LISP caller gets a
        /// result it can test.
        /// </summary>
        public static ResultBuffer AddReturnBool(this ResultBuffer rb, bool b)
        {
            if (b)
                rb.AddLispT();
            else
                rb.AddLispNil();
            return rb;
        }

        public static ResultBuffer AddTypedValue(this ResultBuffer rb, TypedValue src)
        {
            rb.Add(src);
            return rb;
        }

        /// <summary>
        /// Returns default(T) both when the key is absent and when the stored value is not a T. No
        /// conversion is tried, so a boxed int read as long gives 0.
        /// </summary>
        public static T CheckKeyAndGetValue<T>(this Dictionary<string, object> dict, string key)
        {
            object obj;
            dict.TryGetValue(key, out obj);
            var result = obj is T ? (T)obj : default;

            return result;
        }

        public static void ForEach(this ResultBuffer rb, Action<TypedValue> action)
        {
            if (action == null)
                throw new ArgumentNullException();

            var enumerator = rb.GetEnumerator();
            while (enumerator.MoveNext())
            {
                TypedValue v = enumerator.Current;
                action(v);
            }
        }

        /// <summary>
        /// The buffer is turned into an array on every call, and an index outside it throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static TypedValue GetArgAt(this ResultBuffer rb, int index)
        {
            TypedValue[] array = rb.AsArray();
            return array[index];
        }

        /// <summary>
        /// Looks the tag up in a dictionary that ToDictionary builds from the whole buffer on every
        /// call, so the match ignores case. A blank tag, or a tag with no usable group, gives null.
        /// </summary>
        public static object GetArgAt(this ResultBuffer rb, string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
                return null;

            var d = rb.ToDictionary();
            if (d.ContainsKey(tag))
                return d[tag];

            return null;
        }

        /// <summary>
        /// Gets the number of valid arguments.
        /// </summary>
        /// <param name="rb">The result Buffer.</param>
        /// <returns></returns>
        public static int GetCount(this ResultBuffer rb)
        {
            // Every entry counts, list markers included, so the four entries ListBegin, "Layer",
            // "Roads", DottedPair written by AddDottedPair count 4.
            var count = 0;
            var enumerator = rb.GetEnumerator();
            while (enumerator.MoveNext())
            {
                TypedValue v = enumerator.Current;
                count++;
            }

            return count;
        }

        /// <summary>
        /// Sets intValue only on success and leaves it untouched when the tag is missing or
        /// conversion fails. Convert.ToInt32 parses numeric strings and rounds doubles to the
        /// nearest even integer at halves, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public static bool GetIntegerArgAt(this ResultBuffer rb, string tag, ref int intValue)
        {
            object arg = rb.GetArgAt(tag);
            if (arg == null)
                return false;

            try
            {
                intValue = Convert.ToInt32(arg);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// index should point at a ListBegin entry. The pre-increment starts copying at the next
        /// entry and stops at the first ListEnd, which is not copied but written again by
        /// AddLispListEnd. For [ListBegin, 1, 2, ListEnd] and index 0 the result is (1 2). A nested
        /// list stops at its inner ListEnd, and an array with no ListEnd after index throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static ResultBuffer GetListAt(this TypedValue[] tvArray, int index)
        {
            ResultBuffer rb = new ResultBuffer().AddLispListBegin();
            while (tvArray[++index].TypeCode != (short)LispDataType.ListEnd)
                rb.Add(tvArray[index]);

            rb.AddLispListEnd();
            return rb;
        }

        /// <summary>
        /// Gets the string argument at.
        /// </summary>
        /// <param name="rb">The result Buffer.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public static string GetStringArgAt(this ResultBuffer rb, int index)
        {
            // Any failure, such as an index out of range or an entry whose Value is null, gives
            // null instead of an exception.
            try
            {
                TypedValue[] array = rb.AsArray();
                return array[index].Value.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Determines whether the command argument contains a valid number of arguments.
        /// </summary>
        /// <param name="arguments">The arguments.</param>
        /// <param name="required">The required number of arguments.</param>
        /// <param name="results">The result buffer that will be used to return an error message.</param>
        /// <returns>
        ///   <c>true</c> if the command argument contains a valid number of arguments; otherwise, <c>false</c>.
        /// </returns>
        public static bool HasValidArgumentCount(this ResultBuffer arguments, int required, ResultBuffer results)
        {
            // Passes when there are at least required entries, so extra arguments are allowed. The
            // count includes list markers, as GetCount does.
            if (arguments.GetCount() >= required)
                return true;

            // The error is appended to results as a pair rather than thrown, so the caller can
            // hand results back to LISP as it is.
            results.AddLispErr(Strings.MapLayerCommands_ArgumentCountError);
            return false;
        }

        /// <summary>
        /// Determines whether the specified argument is a valid text argument.
        /// </summary>
        /// <param name="arguments">The arguments.</param>
        /// <param name="results">The result buffer that will be used to return an error message.</param>
        /// <returns>
        ///   <c>true</c> if the specified argument is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool HasValidTextArgument(this ResultBuffer arguments, int index, ResultBuffer results)
        {
            // The type code is checked before the value, so a non-text argument reports the
            // invalid-parameter error and only a text argument can reach the empty-text error.
            // index must be in range; calling HasValidArgumentCount first with required greater
            // than index ensures that.
            if (arguments.GetArgAt(index).TypeCode != (short)LispDataType.Text)
            {
                results.AddLispErr(Strings.MapLayerCommands_InvalidParameterError);
                return false;
            }

            if (!string.IsNullOrWhiteSpace(arguments.GetArgAt(index).Value.ToString()))
                return true;

            results.AddLispErr(Strings.MapLayerCommands_EmptyTextError);
            return false;
        }

        public static IEnumerable<T> Select<T>(this ResultBuffer rb, Func<TypedValue, T> selector)
        {
            // Hint: need to use and enumerator, foreach would complain that result buffer does not implement IEnumerable
            var enumerator = rb.GetEnumerator();
            while (enumerator.MoveNext())
            {
                TypedValue v = enumerator.Current;
                yield return selector(v);
            }
        }

        public static Dictionary<string, object> ToDictionary(this ResultBuffer rb)
        {
            // Keys are compared without regard to case, so "LAYER" and "layer" are one key, and a
            // buffer holding both makes ConsumeGroupedValue throw.
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            TypedValue[] array = rb.AsArray();
            // group gathers the values seen since the last ListBegin and is reused across the
            // whole loop.
            List<object> group = new List<object>();
            foreach (TypedValue v in array)
            {
                switch (v.TypeCode)
                {
                    case (int)LispDataType.ListBegin:
                        // Starting a list drops anything gathered so far. In nested lists only the
                        // innermost group's values reach the dictionary, and the outer key is
                        // lost.
                        group.Clear();
                        break;

                    case (int)LispDataType.ListEnd:
                    case (int)LispDataType.DottedPair:
                        // Both closing markers end a group the same way. For ListBegin, "Name",
                        // "Roads", DottedPair the group is ["Name", "Roads"], and the dictionary
                        // gets Name = "Roads".
                        result.ConsumeGroupedValue(group);
                        break;

                    // T carries no value; it is read as true.
                    default:
                        group.Add(v.TypeCode == (int)LispDataType.T_atom ? true : v.Value);
                        break;
                }
            }

            // Values after the last closing marker, or in a buffer with no markers at all, form a
            // final group, so a flat buffer "Scale", 2.0 gives Scale = 2.0.
            result.ConsumeGroupedValue(group);

            return result;
        }

        public static List<TypedValue> ToList(this ResultBuffer rb)
        {
            return new List<TypedValue>(rb.AsArray());
        }

        public static IEnumerable<TypedValue> Where(this ResultBuffer rb, Func<TypedValue, bool> predicate)
        {
            // Hint: need to use and enumerator, foreach would complain that result buffer does not implement IEnumerable
            var enumerator = rb.GetEnumerator();
            while (enumerator.MoveNext())
            {
                TypedValue v = enumerator.Current;
                if (predicate(v))
                    yield return v;
            }
        }

        /// <summary>
        /// Each coordinate goes through ToString and double.Parse, so both numbers and numeric
        /// strings are accepted. Any failure, a missing element included, is rethrown as one plain
        /// Exception, which BuildValueFromGroup turns into null.
        /// </summary>
        private static Point2d BuildPoint2D(IReadOnlyList<object> values)
        {
            try
            {
                var xVal = values[0].ToString();
                var yVal = values[1].ToString();
                return new Point2d(double.Parse(xVal), double.Parse(yVal));
            }
            catch
            {
                throw new Exception("Invalid Point Values");
            }
        }

        private static Point3d BuildPoint3D(IReadOnlyList<object> values)
        {
            try
            {
                var xVal = values[0].ToString();
                var yVal = values[1].ToString();
                var zVal = values[2].ToString();
                return new Point3d(double.Parse(xVal), double.Parse(yVal), double.Parse(zVal));
            }
            catch
            {
                throw new Exception("Invalid Point Values");
            }
        }

        /// <summary>
        /// Chooses the value by how many entries are left once the key is removed: one is kept as
        /// it is, two become a Point2d and three a Point3d, so "Pt", 1.0, 2.0 gives Point2d(1, 2).
        /// Four or more entries, or coordinates that cannot be parsed, give null and the key is
        /// skipped.
        /// </summary>
        private static object BuildValueFromGroup(List<object> groupedObjects)
        {
            if (groupedObjects.Count == 1)
                return groupedObjects[0];

            try
            {
                switch (groupedObjects.Count)
                {
                    case 2:
                        return BuildPoint2D(groupedObjects);

                    case 3:
                        return BuildPoint3D(groupedObjects);

                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        private static void ConsumeGroupedValue(this Dictionary<string, object> dict, List<object> groupedValue)
        {
            // A group needs a key and at least one value. Shorter groups return here without being
            // cleared, so a lone value stays in the list until the next ListBegin clears it.
            if (groupedValue.Count < 2)
                return;

            // The first value becomes the key whatever its type, so an integer 5 becomes the key
            // "5".
            var key = groupedValue.First().ToString();
            groupedValue.RemoveAt(0);

            var objValue = BuildValueFromGroup(groupedValue);
            // Dictionary.Add throws ArgumentException when the key, compared without case, is
            // already present.
            if (objValue != null)
                dict.Add(key, objValue);
            // Clearing here lets the next group start empty even when no ListBegin comes before
            // it.
            groupedValue.Clear();
        }

        /// <summary>
        /// Maps a .NET value to a LISP type code by its runtime type. A bool has no value entry of
        /// its own and becomes T or nil, as in AddReturnBool.
        /// </summary>
        private static TypedValue GetTypedValue(object value)
        {
            if (value == null)
                return new TypedValue((int)LispDataType.Nil);
            else if (value is int)
                return new TypedValue((int)LispDataType.Int32, value);
            else if (value is short)
                return new TypedValue((int)LispDataType.Int16, value);
            else if (value is double)
                return new TypedValue((int)LispDataType.Double, value);
            else if (value is string)
                return new TypedValue((int)LispDataType.Text, value);
            else if (value is bool)
                return (bool)value ? new TypedValue((int)LispDataType.T_atom) : new TypedValue((int)LispDataType.Nil);
            else if (value is Point2d)
                return new TypedValue((int)LispDataType.Point2d, value);
            else if (value is Point3d)
                return new TypedValue((int)LispDataType.Point3d, value);

            // Any other type, such as a long, a float or an ObjectId, is written as its ToString
            // text, so LISP receives a string rather than a number.
            return new TypedValue((int)LispDataType.Text, value.ToString());
        }

        /// <summary>
        /// Writes ListBegin, a, b and DottedPair, the layout LISP reads as (a . b) and ToDictionary
        /// reads back as key a with value b.
        /// </summary>
        public static ResultBuffer AddDottedPair(this ResultBuffer rb, LispDataType aType, object a, LispDataType bType, object b)
        {
            rb.Add(new TypedValue((int)LispDataType.ListBegin));
            rb.Add(new TypedValue((int)aType, a));
            rb.Add(new TypedValue((int)bType, b));
            rb.Add(new TypedValue((int)LispDataType.DottedPair));
            return rb;
        }

        public static ResultBuffer AddDottedPair(this ResultBuffer rb, TypedValue a, TypedValue b)
        {
            rb.Add(new TypedValue((int)LispDataType.ListBegin));
            rb.Add(a);
            rb.Add(b);
            rb.Add(new TypedValue((int)LispDataType.DottedPair));
            return rb;
        }

        public static ResultBuffer AddLispDouble(this ResultBuffer rb, double num)
        {
            rb.Add(new TypedValue((int)LispDataType.Double, num));
            return rb;
        }

        /// <summary>
        /// Writes nil followed by the pair ("Error" . message), so the caller first sees a nil
        /// result and then the message. ToDictionary on such a buffer yields Error = message.
        /// </summary>
        public static ResultBuffer AddLispErr(this ResultBuffer rb, string message)
        {
            rb.Add(new TypedValue((int)LispDataType.Nil));
            rb.Add(new TypedValue((int)LispDataType.ListBegin));
            rb.AddLispString("Error");
            rb.AddLispString(message);
            rb.Add(new TypedValue((int)LispDataType.DottedPair));

            return rb;
        }

        public static ResultBuffer AddLispInt(this ResultBuffer rb, int num)
        {
            rb.Add(new TypedValue((int)LispDataType.Int32, num));
            return rb;
        }

        /// <summary>
        /// The key and value types come from GetTypedValue, so AddLispKeyedValue("Count", 3) writes
        /// ("Count" . 3) with an Int32 value, and a bool value becomes T or nil.
        /// </summary>
        public static ResultBuffer AddLispKeyedValue(this ResultBuffer rb, object key, object value)
        {
            rb.Add(new TypedValue((int)LispDataType.ListBegin));

            rb.AddLispObject(key);
            rb.AddLispObject(value);

            rb.Add(new TypedValue((int)LispDataType.DottedPair));
            return rb;
        }

        /// <summary>
        /// Add the datum transformation string to the AutoCAD result buffer.
        /// (DatumTransformation 
        ///   (from (((0.1 . 2.0)(0.1 . 2.0))))
        ///   (to (((0.1 . 2.0)(0.1 . 2.0))))
        /// )
        /// </summary>
        /// <param name="rb">AutoCAD result buffer.</param>
        /// <param name="dt">The AfcDatumTransformation object.</param>
        /// <returns></returns>
        public static ResultBuffer AddDatumTransformationValue(this ResultBuffer rb, AfcDatumTransformation dt)
        {
            // Nothing is written for a null transformation or one without steps, so no empty
            // DATUMTRANSFORMATION list appears.
            if (dt == null)
                return rb;

            if (dt.TransformationSteps == null || dt.TransformationSteps.Count == 0)
                return rb;

            // The keyed list wraps the single transformation list, and the ListEnd below closes
            // this ListBegin.
            rb.Add(new TypedValue((int)LispDataType.ListBegin));
            rb.AddLispObject("DATUMTRANSFORMATION");

            AddSingleDatumTransformation(rb, dt);

            rb.Add(new TypedValue((int)LispDataType.ListEnd));
            return rb;
        }

        /// <summary>
        /// Add the datum transformations string to the AutoCAD result buffer.
        /// (DatumTransformations
        ///   (
        ///     (DatumTransformation
        ///       (from (((0.1 . 2.0)(0.1 . 2.0))))
        ///       (to (((0.1 . 2.0)(0.1 . 2.0))))
        ///     )
        ///     (DatumTransformation
        ///       (from (((0.1 . 2.0)(0.1 . 2.0))))
        ///       (to (((0.1 . 2.0)(0.1 . 2.0))))
        ///     )
        ///   )
        /// )
        /// </summary>
        /// <param name="rb">Resultbuffer to add on.</param>
        /// <param name="dts">The list of AfcDatumTransformation objects.</param>
        /// <returns></returns>
        public static ResultBuffer AddDatumTransformations(this ResultBuffer rb, IEnumerable<AfcDatumTransformation> dts)
        {
            // Count() enumerates dts once here and the loop below enumerates it again, so a lazy
            // sequence is evaluated twice.
            if (dts == null || dts.Count() == 0)
                return rb;

            rb.Add(new TypedValue((int)LispDataType.ListBegin));
            rb.AddLispObject("DatumTransformations");

            rb.Add(new TypedValue((int)LispDataType.ListBegin));

            // Transformations without steps are skipped, because AddSingleDatumTransformation does
            // not check for them. If every one is skipped, an empty inner list is still written.
            foreach (var d in dts)
            {
                if (d.TransformationSteps != null && d.TransformationSteps.Count > 0)
                    AddSingleDatumTransformation(rb, d);
            }

            rb.Add(new TypedValue((int)LispDataType.ListEnd));

            rb.Add(new TypedValue((int)LispDataType.ListEnd));
            return rb;
        }

        /// <summary>
        /// Writes (("From" . source) ("To" . destination) ("Transformation" ((("Direction" .
        /// "Forward") ("Step" . summary)) ...))), closing each ListBegin with a ListEnd. dt and its
        /// steps must not be null, which both callers above check.
        /// </summary>
        public static ResultBuffer AddSingleDatumTransformation(this ResultBuffer rb, AfcDatumTransformation dt)
        {
            rb.Add(new TypedValue((int)LispDataType.ListBegin));
            rb.AddLispKeyedValue("From", dt.SourceSpRefDisplayString);
            rb.AddLispKeyedValue("To", dt.DestinationSpRefDisplayString);

            rb.Add(new TypedValue((int)LispDataType.ListBegin));
            rb.AddLispObject("Transformation");

            var tranSteps = dt.TransformationSteps;
            rb.Add(new TypedValue((int)LispDataType.ListBegin));
            foreach (var step in tranSteps)
            {
                rb.Add(new TypedValue((int)LispDataType.ListBegin));
                // Each step is its own list of two keyed pairs, with the direction written as the
                // text Forward or Reverse rather than a bool.
                rb.AddLispKeyedValue("Direction", step.TransformForward ? "Forward" : "Reverse");
                rb.AddLispKeyedValue("Step", step.DisplaySummary());
                rb.Add(new TypedValue((int)LispDataType.ListEnd));
            }
            rb.Add(new TypedValue((int)LispDataType.ListEnd));

            // The first of these closes the "Transformation" list and the second closes the outer
            // list opened at the top of the method.
            rb.Add(new TypedValue((int)LispDataType.ListEnd));
            rb.Add(new TypedValue((int)LispDataType.ListEnd));

            return rb;
        }

        public static ResultBuffer AddLispListBegin(this ResultBuffer rb)
        {
            rb.Add(new TypedValue((int)LispDataType.ListBegin));
            return rb;
        }

        public static ResultBuffer AddLispListEnd(this ResultBuffer rb)
        {
            rb.Add(new TypedValue((int)LispDataType.ListEnd));
            return rb;
        }

        public static ResultBuffer AddLispNil(this ResultBuffer rb)
        {
            rb.Add(new TypedValue((int)LispDataType.Nil));
            return rb;
        }

        public static ResultBuffer AddLispObject(this ResultBuffer rb, object obj)
        {
            rb.Add(GetTypedValue(obj));
            return rb;
        }

        public static ResultBuffer AddLispObjectId(this ResultBuffer rb, ObjectId objectId)
        {
            rb.Add(new TypedValue((int)LispDataType.ObjectId, objectId));
            return rb;
        }

        public static ResultBuffer AddLispString(this ResultBuffer rb, string str)
        {
            rb.Add(new TypedValue((int)LispDataType.Text, str));
            return rb;
        }

        public static ResultBuffer AddLispT(this ResultBuffer rb)
        {
            rb.Add(new TypedValue((int)LispDataType.T_atom));
            return rb;
        }

        /// <summary>
        /// Writes (key (s1 s2 ...)) only for a non-blank key and at least one string. Any() and the
        /// loop enumerate value separately.
        /// </summary>
        public static ResultBuffer AddListOfString(this ResultBuffer rb, string key, IEnumerable<string> value)
        {
            if (string.IsNullOrWhiteSpace(key) ||
                value == null || value.Any() == false)
                return rb;

            rb.Add(new TypedValue((int)LispDataType.ListBegin));
            rb.AddLispObject(key);

            rb.Add(new TypedValue((int)LispDataType.ListBegin));
            foreach (var v in value)
            {
                rb.AddLispString(v);
            }

            rb.Add(new TypedValue((int)LispDataType.ListEnd));
            rb.Add(new TypedValue((int)LispDataType.ListEnd));

            return rb;
        }

        /// <summary>
        /// The Dxf adders use DXF group codes rather than LISP type codes, and AddDxfObjectId
        /// writes the id with the soft-pointer code.
        /// </summary>
        public static ResultBuffer AddDxfBool(this ResultBuffer rb, bool @bool)
        {
            rb.Add(new TypedValue((int)DxfCode.Bool, @bool));
            return rb;
        }

        public static ResultBuffer AddDxfDouble(this ResultBuffer rb, double val)
        {
            rb.Add(new TypedValue((int)DxfCode.Real, val));
            return rb;
        }

        public static ResultBuffer AddDxfInt(this ResultBuffer rb, int val)
        {
            rb.Add(new TypedValue((int)DxfCode.Int32, val));
            return rb;
        }

        public static ResultBuffer AddDxfObjectId(this ResultBuffer rb, ObjectId objectId)
        {
            rb.Add(new TypedValue((int)DxfCode.SoftPointerId, objectId));
            return rb;
        }

        public static ResultBuffer AddDxfString(this ResultBuffer rb, string str)
        {
            rb.Add(new TypedValue((int)DxfCode.Text, str));
            return rb;
        }
    }
}
