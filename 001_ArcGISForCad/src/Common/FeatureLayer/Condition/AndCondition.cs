using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.Common.FeatureLayer.Condition
{
    public class AndCondition : CompositeCondition
    {
        public override ConditionType ConditionType { get; } = ConditionType.And;
        public AndCondition(IEnumerable<ConditionBase> conditions) : base(conditions) { }
        public AndCondition(params ConditionBase[] conditions) : base(conditions) { }
        public AndCondition() : base(Enumerable.Empty<ConditionBase>()) { }

        public override CompositeCondition DeepClone() =>
            new AndCondition(Conditions.Select(c => c is CompositeCondition group ? group.DeepClone() : (ConditionBase)((Condition)c).DeepClone()));
    }
}
