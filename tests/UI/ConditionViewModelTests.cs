using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Features;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.FeatureDataset.ViewModel;
using Xunit;

namespace Tests.UI
{
    public class ConditionViewModelTests
    {
        /// <summary>
        /// Accepts every condition, so the tests reach only the view model's own checks.
        /// </summary>
        private class AcceptingConditionService : IConditionService
        {
            public bool ShouldValidate(List<Condition> conditions) => true;
            public List<Condition> ConsolidateConditions(List<Condition> conditions) => conditions;
            public Tuple<ConditionKeyDto, ConditionValueDto> RequestConditionValidator(string code) => null;
            public Tuple<bool, string> IsValidCondition(Condition condition) => Tuple.Create(true, string.Empty);
            public Condition GetDefaultCondition() => null;
        }

        /// <summary>
        /// The layer property (code 8) as a core setting whose values are shown by name.
        /// </summary>
        private static ConditionDto LayerSetting(bool allowMultiple) => ConditionDto.Instance = new ConditionDto
        {
            ConditionService = new AcceptingConditionService(),
            CoreSettings =
            {
                [new ConditionKeyDto { Code = 8, DisplayName = "Layer" }] = new ConditionValueDto
                {
                    AllowMultiple = allowMultiple,
                    SuggestedValues = new Dictionary<string, IConvertible> { ["Walls"] = 1, ["Doors"] = 2 }
                }
            }
        };

        [Fact]
        public void StoredValuesAreSplitAndOnlyTheLastIsKeptWithoutMultipleValues()
        {
            // The stored value is split at commas into separate values.
            var vm = new ConditionViewModel(new Condition("Layer", "A,B", Comparison.Equal));
            Assert.Equal(new[] { "A", "B" }, vm.ValuesHashSet.Select(x => x.Value));

            Assert.True(vm.FinalizeCondition());
            // Without multiple values, only the last value is kept.
            Assert.Equal("B", vm.Condition.TargetValue);
        }

        [Fact]
        public void ConditionWithoutValuesIsInvalidAndANewSourceDropsOldValues()
        {
            var vm = new ConditionViewModel(new Condition("Layer", "A", Comparison.Equal));
            // Changing the source drops the values picked for the old one.
            vm.Source = "Color";
            Assert.Equal("Color", vm.Condition.Source);
            Assert.Empty(vm.ValuesHashSet);

            Assert.False(vm.FinalizeCondition());
            Assert.False(vm.IsValid);
            Assert.Equal(Strings.Error_ConditionMustHaveValue, vm.ErrorMessage);
            // With no values, the stored target is empty.
            Assert.Equal(string.Empty, vm.Condition.TargetValue);
        }

        [Fact]
        public void CorePropertyShowsNamesAndStoresCodes()
        {
            // The settings object is static, so the finally clears it and later tests do not see
            // this setting.
            LayerSetting(allowMultiple: true);
            try
            {
                // Code 8 is shown by its display name, and the stored codes 2 and 1 appear as
                // "Doors" and "Walls" in that order.
                var vm = new ConditionViewModel(new Condition("8", "2,1", Comparison.Equal));
                Assert.Equal("Layer", vm.Source);
                Assert.Equal(new[] { "Doors", "Walls" }, vm.ValuesHashSet.Select(x => x.Value));

                Assert.True(vm.FinalizeCondition());
                Assert.Equal("8", vm.Condition.Source);
                // Codes are stored back in their original order, not as names.
                Assert.Equal("2,1", vm.Condition.TargetValue);
            }
            finally
            {
                ConditionDto.Instance = null;
            }
        }

        [Fact]
        public void PropertyAllowingOneValueCannotBeUsedTwice()
        {
            // With multiple values disallowed, the same property used twice in one AND group is an
            // error.
            var dto = LayerSetting(allowMultiple: false);
            try
            {
                var vm = new CompositeConditionViewModel(new AndCondition(new[]
                {
                    new Condition("8", "1", Comparison.Equal), new Condition("8", "2", Comparison.Equal)
                }), dto);

                Assert.False(vm.CheckConditions());
                Assert.Equal(Strings.ConditionErrors_ConditionsDontSupportMultiple, vm.ErrorMessage);
                // Each repeated condition carries its own error, besides the group's.
                Assert.All(vm.Conditions, x => Assert.Equal(Strings.ConditionErrors_CanOnlyBeAddedOnce, x.ErrorMessage));
            }
            finally
            {
                ConditionDto.Instance = null;
            }
        }
    }
}
