using System;
using System.Linq;
using ArcGISForCad.Common.FeatureLayer.Condition;
using Xunit;

namespace Tests.Core
{
    public class ConditionTests
    {
        [Theory]
        [InlineData(Comparison.Equal, "3", "5", "3,5")]
        [InlineData(Comparison.GreaterThan, "5", "8", "8")]
        [InlineData(Comparison.LessThan, "5", "8", "5")]
        public void ConditionsOnOneSourceMergeIntoOne(Comparison comparison, string one, string two, string expected)
        {
            // Both conditions are on source "8". Equal values join as "3,5", GreaterThan keeps the
            // larger 8, and LessThan keeps the smaller 5.
            var merged = (Condition)ConditionFactory.MergeConditions(new Condition("8", one, comparison), new Condition("8", two, comparison));

            Assert.Equal(expected, merged.TargetValue);
        }

        [Fact]
        public void NotEqualConditionsOnOneSourceStayNotEqual()
        {
            // NotEqual values are listed the same way and the comparison is kept.
            var merged = (Condition)ConditionFactory.MergeConditions(new Condition("8", "3", Comparison.NotEqual), new Condition("8", "5", Comparison.NotEqual));

            Assert.Equal(("3,5", Comparison.NotEqual), ((string)merged.TargetValue, merged.ComparisonType));
        }

        [Fact]
        public void ConditionsOnDifferentSourcesAreJoinedWithAnd()
        {
            // Different sources are wrapped in an And, in the order given.
            var merged = ConditionFactory.MergeConditions(new Condition("8", "A"), new Condition("62", "1"));

            Assert.Equal(ConditionType.And, merged.ConditionType);
            Assert.Equal(new[] { "8", "62" }, ((CompositeCondition)merged).GetConditionsAsFlattenedList().Select(c => c.Source));
        }

        [Fact]
        public void MixedComparisonsOnOneSourceAreRefused()
        {
            // Equal and NotEqual cannot share one source.
            Assert.Throws<InvalidOperationException>(() =>
                ConditionFactory.MergeConditions(new Condition("8", "A"), new Condition("8", "B", Comparison.NotEqual)));
        }

        [Fact]
        public void MergingIntoAFilterExtendsTheConditionOfTheSameSource()
        {
            var filter = new AndCondition(new Condition("8", "A"));

            // The filter is changed in place. The "8" condition grows to "A,B" and the "62"
            // condition is appended.
            ConditionFactory.MergeConditions(filter, new Condition("8", "B"), new Condition("62", "1"));

            Assert.Equal(new[] { "A,B", "1" }, filter.GetConditionsAsFlattenedList().Select(c => c.TargetValue.ToString()));
        }

        [Fact]
        public void ClonedFilterSharesNoCondition()
        {
            var filter = new OrCondition(new ConditionBase[] { new Condition("8", "A"), new AndCondition(new Condition("0", "LINE")) });

            // The nested And is copied as well. Both leaves are still there and none is shared
            // with the original.
            var clone = filter.DeepClone();
            clone.GetConditionsAsFlattenedList()[0].TargetValue = "B";

            Assert.Equal("A", filter.GetConditionsAsFlattenedList()[0].TargetValue);
            Assert.Equal(ConditionType.Or, clone.ConditionType);
            Assert.Equal(2, clone.GetConditionsAsFlattenedList().Count);
        }
    }
}
