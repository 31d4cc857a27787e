namespace ArcGISForCad.Common.FeatureLayer.Condition
{
    public enum ConditionType
    {
        Condition,
        And,
        Or
    }

    public enum Comparison
    {
        Equal,
        NotEqual,
        GreaterThan,
        LessThan
    }

    /// <summary>
    /// A node of a filter expression: a single condition or a group of them.
    /// </summary>
    public abstract class ConditionBase
    {
        public abstract ConditionType ConditionType { get; }
    }
}
