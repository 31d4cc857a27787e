/*
 * Combines filter conditions that test the same source. The two-condition merge either joins
 * equality values into a list, keeps the tighter numeric bound, or wraps conditions on different
 * sources in an AND. The ref overload writes that result onto an existing condition, and the
 * composite overload uses it to fold new conditions into matching entries.
 */
using System;
using System.Globalization;
using System.Linq;

namespace ArcGISForCad.Common.FeatureLayer.Condition
{
    public static class ConditionFactory
    {
        /// <summary>
        /// Used by the Equal and NotEqual merge; the grouping overload joins with a literal comma
        /// instead.
        /// </summary>
        public static char TargetValueSeparator { get; set; } = ',';

        public static ConditionBase MergeConditions(Condition one, Condition two)
        {
            if (one == null || two == null) return null;
            if (!Equals(one.Source, two.Source))
            {
                return new AndCondition(new[] { one, two });
            }

            // Conditions with the same source but different comparisons, such as Equal and
            // GreaterThan, cannot be merged and throw.
            if (!Equals(one.ComparisonType, two.ComparisonType)) throw new InvalidOperationException();

            switch (one.ComparisonType)
            {
                case Comparison.Equal:
                case Comparison.NotEqual:
                    // Differing values become one condition of the same comparison with a joined
                    // list, e.g. "3" and "5" give "3,5" with the default separator. NotEqual inputs
                    // stay NotEqual.
                    if (!Equals(one.TargetValue, two.TargetValue))
                    {
                        return new Condition(one.Source,
                            string.Join(TargetValueSeparator.ToString(), one.TargetValue, two.TargetValue),
                            one.ComparisonType);
                    }

                    return one.DeepClone();

                case Comparison.GreaterThan:
                    {
                        // Values are compared as numbers using the invariant culture, so
                        // GreaterThan 3 and GreaterThan 5 give GreaterThan 5, the stricter bound;
                        // on a tie the second value is kept.
                        var result = one.TargetValue.ToDouble(CultureInfo.InvariantCulture) >
                                     two.TargetValue.ToDouble(CultureInfo.InvariantCulture)
                            ? one.TargetValue
                            : two.TargetValue;
                        return new Condition(one.Source, result, Comparison.GreaterThan);
                    }

                case Comparison.LessThan:
                    {
                        // LessThan keeps the smaller value, so 3 and 5 give LessThan 3.
                        var result = one.TargetValue.ToDouble(CultureInfo.InvariantCulture) <
                                     two.TargetValue.ToDouble(CultureInfo.InvariantCulture)
                            ? one.TargetValue
                            : two.TargetValue;
                        return new Condition(one.Source, result, Comparison.LessThan);
                    }

                default:
                    throw new ArgumentOutOfRangeException("Comparison");
            }
        }

        public static void MergeConditions(ref Condition one, Condition two)
        {
            var result = MergeConditions(one, two) as Condition;
            // A null input makes the cast yield null and throw, as do differing sources, which
            // yield an AndCondition rather than a Condition.
            if (result == null) throw new InvalidOperationException();
            one.Source = result.Source;
            one.TargetValue = result.TargetValue;
        }

        public static T MergeConditions<T>(T compositeCondition, params Condition[] conditions) where T : CompositeCondition
        {
            foreach (var condition in conditions)
            {
                // Only the first condition with the same source in the flattened list receives the
                // merge; a condition with a new source is added.
                var conditionToChange = compositeCondition.GetConditionsAsFlattenedList().FirstOrDefault(c => Equals(c.Source, condition.Source));
                if (conditionToChange == null)
                {
                    compositeCondition.AddCondition(condition);
                }
                else
                {
                    MergeConditions(ref conditionToChange, condition);
                }
            }

            return compositeCondition;
        }

        public static T MergeConditions<T>(params Condition[] conditions) where T : CompositeCondition, new()
        {
            var composite = new T();
            foreach (var cond in conditions.GroupBy(condition => condition.Source)
                .Select(group => group.Aggregate((result, item) =>
                {
                    // Aggregate writes into the first condition of each group, so the inputs
                    // change: values 1, 2 and 3 on one source leave the first as "1,2,3".
                    // Comparison types are not examined.
                    result.TargetValue = string.Format("{0},{1}", result.TargetValue, item.TargetValue);
                    return result;
                })))
            {
                composite.AddCondition(cond);
            }

            return composite;
        }
    }
}
