/*
 * Edits one query condition on a feature layer. It holds the field (Source) and a set of chosen
 * values, and translates between the stored form and what the user sees. When
 * ConditionDto.Instance knows the field as a core DTO, Condition.Source keeps the key's numeric
 * code while Source shows its display name. Values are likewise stored as codes but shown as their
 * suggested-value keys. The constructor decodes Condition.TargetValue into ValuesHashSet, and
 * FinalizeCondition must be called to write the set back into Condition.TargetValue.
 */
using ArcGISForCad.Common.FeatureLayer;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Features;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArcGISForCad.UI.FeatureDataset.DTO;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    /// <summary>
    /// Holds one selected value as shown to the user; it is the element type of ValuesHashSet.
    /// </summary>
    internal struct ConditionValueWrapper
    {
        public ConditionValueWrapper(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
    }

    internal class ConditionViewModel : ConditionViewModelBase
    {
        private string _source;

        private ConditionValueDto _conditionValueDto;
        private ConditionKeyDto _conditionKeyDto;

        /// <summary>
        /// Starts from the default property with an empty target, so the constructor stops before
        /// adding any value and FinalizeCondition fails until a value is picked.
        /// </summary>
        public static ConditionViewModel Create()
        {
            return new ConditionViewModel(new Condition(Strings.DefinitionQuery_DefaultProperty,
                string.Empty, Comparison.Equal));
        }

        public ObservableConditionHashSet ValuesHashSet { get; set; } = new();

        public ConditionViewModel(Condition baseObject)
            : base(baseObject)
        {
            // Going through the setter first resolves ConditionKeyDto and ConditionValueDto, which
            // the loop below needs to map codes to display names; the setter also clears
            // ValuesHashSet.
            Source = baseObject.Source;
            if (string.IsNullOrEmpty(baseObject.TargetValue.ToString(CultureInfo.InvariantCulture)))
            {
                return;
            }

            // The target is a comma-separated list. For example, "1,2" yields "1" and "2", and
            // with a suggestion Red mapped to 1 the first is shown as "Red". A code with no
            // matching suggestion is kept as its raw text.
            string[] values = baseObject.TargetValue.ToString(CultureInfo.InvariantCulture).Split(',');
            foreach (var value in values)
            {
                var tmpValue = value;
                if (ConditionKeyDto != null && ConditionDto.Instance != null && ConditionDto.Instance.IsCoreDto(ConditionKeyDto))
                {
                    string displayValue = GetDisplayValue(value);
                    if (displayValue != null)
                    {
                        tmpValue = displayValue;
                    }
                }

                ValuesHashSet.Add(new ConditionValueWrapper(tmpValue));
            }
        }

        public ConditionKeyDto ConditionKeyDto
        {
            get => _conditionKeyDto;
            set => Set(nameof(ConditionKeyDto), ref _conditionKeyDto, value);
        }

        public ConditionValueDto ConditionValueDto
        {
            get => _conditionValueDto;
            set
            {
                // Listeners of ConditionValues are notified only when Set reports that the DTO
                // actually changed.
                if (!Set(nameof(ConditionValueDto), ref _conditionValueDto, value)) { return; }
                Notify(nameof(ConditionValues));
            }
        }

        /// <summary>
        /// Null when no value DTO was resolved for the current field.
        /// </summary>
        public ICollection<string> ConditionValues => ConditionValueDto?.SuggestedValues.Keys;

        public string Source
        {
            get => _source;
            set
            {
                if (value == _source) { return; }

                // Any change of field drops the picked values, since they came from the old
                // field's value list.
                if (ValuesHashSet.Count > 0) { ValuesHashSet.Clear(); }

                if (ConditionDto.Instance != null)
                {
                    var dtos = ConditionDto.Instance.RequestDto(value);
                    ConditionKeyDto = dtos?.Item1;
                    ConditionValueDto = dtos?.Item2;

                    // Fields the DTO source does not know are stored and shown under the name
                    // given.
                    if (ConditionKeyDto == null)
                    {
                        _source = value;
                        Condition.Source = value;
                        Notify(nameof(Source));
                        return;
                    }
                    // For a core key the UI shows its display name while the condition stores its
                    // code as invariant text, so _source and Condition.Source differ.
                    if (ConditionDto.Instance.IsCoreDto(ConditionKeyDto))
                    {
                        _source = ConditionKeyDto.DisplayName;
                        Condition.Source = ConditionKeyDto.Code.ToString(CultureInfo.InvariantCulture);
                        Notify(nameof(Source));
                        return;
                    }
                }

                //User table property
                _source = value;
                Condition.Source = value;
                Notify(nameof(Source));
            }
        }

        public bool FinalizeCondition()
        {
            if (ValuesHashSet.Count == 0)
            {
                Condition.TargetValue = string.Empty;
                IsValid = false;
                ErrorMessage = Strings.Error_ConditionMustHaveValue;
                return false;
            }

            var lst = ValuesHashSet.Select(x => x.Value).ToList();
            List<IConvertible> codes = null;

            // For core fields each display text is turned back into its code; text with no
            // suggestion passes through unchanged.
            if (ConditionKeyDto != null && ConditionDto.Instance != null && ConditionDto.Instance.IsCoreDto(ConditionKeyDto))
            {
                codes = new List<IConvertible>(lst.Count);
                foreach (var value in lst)
                {
                    var code = GetCodeValue(value);
                    codes.Add(code);
                }
            }

            // Multi-value fields store every value joined by commas, the inverse of the split in
            // the constructor; otherwise only the last value the set enumerates is kept.
            if (ConditionValueDto != null && ConditionValueDto.AllowMultiple)
            {
                Condition.TargetValue = string.Join(",", codes?.Select(x => x.ToString(CultureInfo.InvariantCulture)) ?? lst);
            }
            else
            {
                Condition.TargetValue = codes != null ? codes.LastOrDefault() : lst.LastOrDefault();
            }

            return true;
        }

        private string GetDisplayValue(IConvertible code)
        {
            if (ConditionValueDto == null)
            {
                return code as string;
            }

            // Finds the code by comparing each suggested value's invariant text with it, so the
            // string "1" matches a suggestion whose value is the integer 1. Returns null when
            // nothing matches.
            return ConditionValueDto.SuggestedValues
                .Where(x => Equals(x.Value.ToString(CultureInfo.InvariantCulture), code))
                .Select(x => x.Key)
                .FirstOrDefault();
        }

        private IConvertible GetCodeValue(string display)
        {
            if (ConditionValueDto == null)
            {
                return display;
            }

            // Text that is not a suggested key, such as a value typed by hand, is stored as the
            // string itself.
            if (!ConditionValueDto.SuggestedValues.ContainsKey(display))
            {
                IConvertible val = display;
                return val;
            }

            return ConditionValueDto.SuggestedValues[display];
        }
    }
}
