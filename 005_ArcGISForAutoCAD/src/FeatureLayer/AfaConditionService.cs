/*
 * Supplies filter-condition services for AutoCAD DXF group codes. It merges conditions that share
 * a source into one comma-separated value list, checks a condition by trying to convert it to a
 * result buffer, and describes a code's value type through DxfService. A list containing any
 * condition whose source is "-4" counts as complex and is neither validated nor merged.
 * AfaFeatureFilterUtility also uses EscapeAutoCadWildCardCharacters, and DxfGroupRange supplies
 * the inclusive code ranges that key DxfService's table.
 */
using ArcGISForAutoCAD.Common.FilterExpression;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Common;

namespace ArcGISForAutoCAD.FeatureLayer
{
    class AfaConditionService : IConditionService
    {
        public static AfaConditionService Instance => new Lazy<AfaConditionService>(LazyThreadSafetyMode.ExecutionAndPublication).Value;

        /// <summary>
        /// Puts a backquote before each of [ ] # @ . * ? ~ - so the name matches literally in an
        /// AutoCAD wildcard pattern; for example "A.B*" becomes "A`.B`*". A new Regex is built on
        /// every call.
        /// </summary>
        internal static string EscapeAutoCadWildCardCharacters(string sourceString)
        {
            var specialCharectorRegEx = new Regex(@"([\[\]#@.*?~-])");
            return specialCharectorRegEx.Replace(sourceString, @"`$1");
        }

        /// <summary>
        /// Validation is skipped when any condition has Source "-4", which is the case the class
        /// treats as complex.
        /// </summary>
        public bool ShouldValidate(List<Condition> conditions)
        {
            return !_isComplexCondition(conditions);
        }

        /// <summary>
        /// Merges conditions that share a Source into one whose TargetValue joins the values with
        /// commas; for example, layer conditions "A" and "B" give one condition with "A,B". The
        /// first condition of each group is changed in place. Merged conditions that fail
        /// IsValidCondition are dropped before the rest are wrapped in an AndCondition.
        /// </summary>
        public CompositeCondition CombineIntoCompositeCondition(params Condition[] conditions)
        {
            return new AndCondition(conditions
                .GroupBy(condition => condition.Source)
                .Select(group =>
                    group.Aggregate((result, item) =>
                    {
                        result.TargetValue = $"{result.TargetValue},{item.TargetValue}";
                        return result;
                    }))
                .Where(x => IsValidCondition(x).Item1)
                .ToArray());

        }

        public List<Condition> ConsolidateConditions(List<Condition> conditions)
        {
            // A complex list is returned as the same list instance, unchanged. Otherwise
            // conditions are merged per Source as in CombineIntoCompositeCondition, but without
            // the validity filter.
            return _isComplexCondition(conditions) ? conditions : conditions
                .GroupBy(c => c.Source)
                .Select(g => g.Aggregate((result, item) =>
                {
                    // Assume that all the conditions use the operator "equal"
                    result.TargetValue = $"{result.TargetValue},{item.TargetValue}";
                    return result;
                }))
                .ToList();
        }
        /// <summary>
        /// Returns null when the code is not an integer or falls in no range of DxfService's table.
        /// Only string-typed codes allow multiple and custom values: "8" falls in 0–9 (String), so
        /// both flags are true, while "70" (Int16) gives false for both.
        /// </summary>
        public Tuple<ConditionKeyDto, ConditionValueDto> RequestConditionValidator(string code)
        {
            if (!int.TryParse(code, out var dxfCode))
            {
                return null;
            }

            var keyDto = DxfService.GetConditionKeyDtoFromDxf(dxfCode);
            if (keyDto is null)
            {
                return null;
            }

            var valueDto = new ConditionValueDto
            {
                SuggestedValues = new Dictionary<string, IConvertible>(),
                AllowMultiple = (keyDto.ValueTypeCode == TypeCode.String),
                CanCustomize = (keyDto.ValueTypeCode == TypeCode.String)
            };

            return new Tuple<ConditionKeyDto, ConditionValueDto>(keyDto, valueDto);
        }

        /// <summary>
        /// A condition counts as valid exactly when converting it to a result buffer does not
        /// throw; any exception gives false with the localized invalid-query message.
        /// </summary>
        public Tuple<bool, string> IsValidCondition(Condition condition)
        {
            try
            {
                condition.ToResultBuffer();
            }
            catch (Exception)
            {
                return new Tuple<bool, string>(false, ArcGISForCad.Resources.Localization.Strings.FeatureLayerError_InvalidQuery);
            }

            return new Tuple<bool, string>(true, string.Empty);
        }

        public Condition GetDefaultCondition()
        {
            return new LayerCondition("*",Comparison.Equal); // * Layer equal to all layers
        }

        /// <summary>
        /// Any exception during conversion returns an empty string instead of propagating.
        /// </summary>
        public string GetDefinitionQueryString(CompositeCondition conditions)
        {
            try
            {
                return conditions.ToResultBuffer().ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static bool _isComplexCondition(List<Condition> conditions) =>
            conditions.Any(g => (string)g.Source == "-4");
    }

    internal struct DxfGroupRange
    {
        internal int Min { get; }
        internal int Max { get; }

        /// <summary>
        /// Both bounds are inclusive, so equal min and max make a single-code range, and min
        /// greater than max throws.
        /// </summary>
        public DxfGroupRange(int min, int max)
        {
            if (min > max)
            {
                throw new ArgumentOutOfRangeException("Min cannot be greater than max");
            }
            Min = min;
            Max = max;
        }

        internal bool IsWithinRange(int code)
        {
            return code >= Min && code <= Max;
        }
    }
}
