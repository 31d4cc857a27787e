/*
 * Translates a tree of conditions into an AutoCAD selection filter made of typed values. Each leaf
 * becomes one value whose DXF group code is parsed from the condition's source, bracketed by NOT
 * markers for not-equal; OR groups bracket themselves, and AND groups are bracketed only when
 * nested, relying at top level on the filter's implicit AND. Leaves with an unrecognized source
 * are dropped, and groups left with nothing return null, which ToSelectionFilter turns into an
 * empty filter.
 */
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Common.FeatureLayer.Condition;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ArcGISForAutoCAD.Common.FilterExpression
{
    public static class FilterExpressionExtensions
    {
        /// <summary>
        /// Example: an OR of LayerName equal to Roads and LayerName not equal to Walls yields
        /// &lt;OR, (8, Roads), &lt;NOT, (8, Walls), NOT&gt;, OR&gt;.
        /// </summary>
        public static SelectionFilter ToSelectionFilter(this ConditionBase condition)
        {
            var test = ToResultBuffer(condition)?.AsArray() ?? new TypedValue[0];
            return new SelectionFilter(test);
        }

        public static ResultBuffer ToResultBuffer(this ConditionBase condition)
        {
            // Dispatch follows the ConditionType property, so it must match the object's class;
            // otherwise the cast gives null.
            switch (condition.ConditionType)
            {
                case ConditionType.Condition:
                    return ToResultBuffer(condition as Condition);
                case ConditionType.And:
                    return ToResultBuffer(condition as AndCondition);
                case ConditionType.Or:
                    return ToResultBuffer(condition as OrCondition);
                default:
                    throw new ArgumentOutOfRangeException("ConditionType", condition.ConditionType, null);
            }
        }

        private static ResultBuffer AddConditions(this ResultBuffer rb, IEnumerable<ConditionBase> conditions)
        {
            if (rb == null)
            {
                return new ResultBuffer();
            }

            foreach (var conditionBase in conditions)
            {
                var type = conditionBase.GetType();
                // Unlike the dispatch in ToResultBuffer(ConditionBase), these branches test the
                // runtime class, so subclasses are handled too.
                if (type == typeof(Condition) || type.IsSubclassOf(typeof(Condition)))
                {
                    var value = (conditionBase as Condition).ToTypedValue();
                    if (value.TypeCode != (int) Autodesk.AutoCAD.Runtime.LispDataType.Nil)
                    {
                        rb.AddRange((conditionBase as Condition).ToResultBuffer());
                    }
                }
                else if (type == typeof(AndCondition) || type.IsSubclassOf(typeof(AndCondition)))
                {
                    var andCondition = conditionBase as AndCondition;
                    // A nested AND group is wrapped in its operator markers here; an OR group
                    // writes its own.
                    var andBuffer = andCondition.ToResultBuffer();
                    if (andBuffer != null)
                    {
                        rb.Add(new TypedValue((int) DxfCode.Operator, "<AND"));
                        rb.AddRange(andBuffer);
                        rb.Add(new TypedValue((int) DxfCode.Operator, "AND>"));
                    }
                }
                else if (type == typeof(OrCondition) || type.IsSubclassOf(typeof(OrCondition)))
                {
                    var orCondition = conditionBase as OrCondition;
                    rb.AddRange(orCondition.ToResultBuffer());
                }
            }
            return rb;
        }

        private static ResultBuffer ToResultBuffer(this Condition condition)
        {
            var resultBuffer = new ResultBuffer();
            var typedValue = condition.ToTypedValue();
            if (typedValue.TypeCode == (int)Autodesk.AutoCAD.Runtime.LispDataType.Nil)
            {
                return resultBuffer;
            }

            // Only NotEqual changes the output; every other comparison emits the bare value.
            if (condition.ComparisonType == Comparison.NotEqual)
            {
                resultBuffer.Add(new TypedValue((int) DxfCode.Operator, "<NOT"));
            }

            resultBuffer.AddTypedValue(typedValue);

            if (condition.ComparisonType == Comparison.NotEqual)
            {
                resultBuffer.Add(new TypedValue((int) DxfCode.Operator, "NOT>"));
            }

            return resultBuffer;
        }

        private static ResultBuffer ToResultBuffer(this AndCondition andCondition)
        {
            if (andCondition == null)
            {
                return null;
            }

            // Children are added without AND markers; the enclosing AddConditions call adds them
            // when this group is nested.
            var resultBuffer = new ResultBuffer().AddConditions(andCondition.Conditions);
            // With no usable children the group returns null, so a parent skips it and
            // ToSelectionFilter builds an empty filter.
            if (resultBuffer.GetCount() <= 0)
            {
                return null;
            }

            return resultBuffer;
        }

        private static ResultBuffer ToResultBuffer(this OrCondition orCondition)
        {
            if (orCondition == null)
            {
                return null;
            }

            var resultBuffer = new ResultBuffer(new TypedValue((int) DxfCode.Operator, "<OR")).AddConditions(orCondition.Conditions);
            // The count includes the opening <OR, so a count of one means no child contributed,
            // e.g. an OR whose only leaf has an unknown source returns null instead of an empty
            // <OR OR> pair.
            if (resultBuffer.GetCount() <= 1)
            {
                return null;
            }

            resultBuffer.Add(new TypedValue((int) DxfCode.Operator, "OR>"));
            return resultBuffer;
        }

        /// <summary>
        /// Escape special strings (ref: https://help.autodesk.com/view/OARX/2017/ENU/?guid=GUID-DE7D75CF-5F0A-4B05-ADD6-D252237E4D34)
        /// </summary>
        /// <param name="sourceString"></param>
        /// <param name="typeCode"></param>
        /// <returns></returns>
        private static string EscapeConditionString(string sourceString, DxfCode typeCode)
        {
            // Escaping applies only to the name and text codes listed; any other code returns the
            // string unchanged.
            if (typeCode != DxfCode.LayerName &&
                (typeCode != DxfCode.BlockName && typeCode != DxfCode.Description && typeCode != DxfCode.LinetypeName && typeCode != DxfCode.TextStyleName &&
                 typeCode != DxfCode.Text))
            {
                return sourceString; // Does not need to escape 
            }
            else
            {
                var regex = new Regex(@"([#@.*?~-])");
                // Each of # @ . * ? ~ - gets a backquote prefix so it matches literally, e.g.
                // A-1.2 becomes A`-1`.2.
                return regex.Replace(sourceString, @"`$1");
            }
        }

        private static TypedValue ToTypedValue(this Condition condition)
        {
            // The source must name a DxfCode member such as LayerName; a numeric string like 8
            // also parses.
            if (!Enum.TryParse((string)condition.Source, out DxfCode typeCode))
            {
                return new TypedValue((int)Autodesk.AutoCAD.Runtime.LispDataType.Nil); // Invalid
            }

            // Formatting with the invariant culture keeps the text independent of the user's
            // locale.
            string targetValue = condition.TargetValue.ToString(CultureInfo.InvariantCulture);
            var test = targetValue.Split(",");
            var targetValueX = test.Select(x => x.ToString()).Aggregate((total, current) => total + "," + current);

            // The value is always passed as a string, whatever the group code.
            return new TypedValue((int)typeCode, targetValueX);


        }
    }
}
