using System;

namespace ArcGISForCad.Common.FeatureLayer.Condition
{
    /// <summary>
    /// One filter condition: the property it reads (Source, e.g. the DXF code "8" for the layer),
    /// the value compared with, where commas separate alternatives, and how they compare.
    /// </summary>
    public class Condition : ConditionBase
    {
        public Condition(string source, IConvertible targetValue, Comparison comparisonType = Comparison.Equal)
        {
            Source = source;
            TargetValue = targetValue;
            ComparisonType = comparisonType;
        }

        public override ConditionType ConditionType => ConditionType.Condition;

        public string Source { get; set; }

        public IConvertible TargetValue { get; set; }

        public Comparison ComparisonType { get; set; }

        public virtual Condition DeepClone() => new Condition(Source, TargetValue, ComparisonType);
    }
}
