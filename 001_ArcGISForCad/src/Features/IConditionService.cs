using System;
using System.Collections.Generic;
using ArcGISForCad.Common.FeatureLayer.Condition;

namespace ArcGISForCad.Features
{
    /// <summary>
    /// The host's rules for the conditions of a filter expression.
    /// </summary>
    public interface IConditionService
    {
        bool ShouldValidate(List<Condition> conditions);
        List<Condition> ConsolidateConditions(List<Condition> conditions);
        Tuple<ConditionKeyDto, ConditionValueDto> RequestConditionValidator(string code);
        Tuple<bool, string> IsValidCondition(Condition condition);
        Condition GetDefaultCondition();
    }
}
