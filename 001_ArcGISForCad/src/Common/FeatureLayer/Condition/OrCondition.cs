/*
 * An OrCondition is a composite condition whose type is Or; its deep copy builds a new OrCondition
 * from cloned children.
 */
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.Common.FeatureLayer.Condition
{
    public class OrCondition : CompositeCondition
    {
        public override ConditionType ConditionType { get; } = ConditionType.Or;
        public OrCondition(IEnumerable<ConditionBase> conditions) : base(conditions) { }
        public OrCondition() : base(Enumerable.Empty<ConditionBase>()) { }

        public override CompositeCondition DeepClone()
        {
            var result = new OrCondition();
            // Leaf conditions are added before composites, so a clone lists every plain condition
            // first, whatever the original order.
            foreach (var item in Conditions.OfType<Condition>())
            {
                result.AddCondition(item.DeepClone());
            }

            foreach (var item in Conditions.OfType<CompositeCondition>())
            {
                result.AddCondition(item.DeepClone());
            }

            return result;
        }
    }
}
