using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.Common.FeatureLayer.Condition
{
    /// <summary>
    /// A group of conditions joined by one logical operator; groups may nest.
    /// </summary>
    public abstract class CompositeCondition : ConditionBase, INotifyItemsModified<ConditionBase>
    {
        private readonly List<ConditionBase> _conditions;

        protected CompositeCondition(IEnumerable<ConditionBase> conditions)
        {
            _conditions = new List<ConditionBase>(conditions);
        }

        public event EventHandler<ItemAddedArgs<ConditionBase>> ItemAdded;

        public event EventHandler<ItemRemovedArgs<ConditionBase>> ItemRemoved;

        public IReadOnlyList<ConditionBase> Conditions => _conditions;

        public abstract CompositeCondition DeepClone();

        /// <summary>
        /// Returns this group, so further conditions can be chained.
        /// </summary>
        public CompositeCondition AddCondition(ConditionBase condition)
        {
            _conditions.Add(condition);
            ItemAdded?.Invoke(this, new ItemAddedArgs<ConditionBase> { ModifiedItem = condition });
            return this;
        }

        public void Clear()
        {
            foreach (var condition in _conditions.ToList())
            {
                _conditions.Remove(condition);
                ItemRemoved?.Invoke(this, new ItemRemovedArgs<ConditionBase> { ModifiedItem = condition });
            }
        }

        /// <summary>
        /// The single conditions of this group and of all nested groups, depth first.
        /// </summary>
        public List<Condition> GetConditionsAsFlattenedList() =>
            _conditions.SelectMany(c => c is CompositeCondition group ? group.GetConditionsAsFlattenedList() : new List<Condition> { (Condition)c }).ToList();
    }
}
