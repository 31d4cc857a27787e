using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System.Linq;

namespace IndoorsForAutoCAD.Common
{
    public enum Comparison
    {
        Equal
    }

    /// <summary>
    /// One filter condition: a DXF group code as text (Source, e.g. "8" for the layer) and the
    /// value it must match, where commas separate alternatives ("A,B").
    /// </summary>
    public class Condition
    {
        public Condition(string source, string targetValue, Comparison comparisonType)
        {
            Source = source;
            TargetValue = targetValue;
            ComparisonType = comparisonType;
        }

        public string Source { get; }
        public string TargetValue { get; }
        public Comparison ComparisonType { get; }
    }

    /// <summary>
    /// A feature layer's filter expression: conditions that must all hold.
    /// </summary>
    public abstract class CompositeCondition
    {
        public List<Condition> Conditions { get; } = new List<Condition>();

        public void AddCondition(Condition condition)
        {
            Conditions.Add(condition);
        }

        /// <summary>
        /// One typed value per condition, e.g. ("8", "A,B") gives (8 . "A,B"), as a selection
        /// filter takes them.
        /// </summary>
        public ResultBuffer ToResultBuffer()
        {
            return new ResultBuffer(Conditions.Select(c => new TypedValue(int.Parse(c.Source), c.TargetValue)).ToArray());
        }
    }

    public class AndCondition : CompositeCondition
    {
    }

    public static class ConditionFactory
    {
        /// <summary>
        /// Conditions on the same source become one, with their values joined by commas.
        /// </summary>
        public static T MergeConditions<T>(params Condition[] conditions) where T : CompositeCondition, new()
        {
            var composite = new T();
            foreach (var group in conditions.GroupBy(c => c.Source))
            {
                composite.AddCondition(new Condition(group.Key, string.Join(",", group.Select(c => c.TargetValue)), group.First().ComparisonType));
            }
            return composite;
        }
    }
}
