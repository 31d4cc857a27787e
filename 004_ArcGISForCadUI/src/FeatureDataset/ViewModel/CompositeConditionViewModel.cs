/*
 * Wraps a composite condition for the UI and keeps a parallel list of child view models, one per
 * nested condition, built recursively through Generator. Validation and saving go through the
 * optional condition service taken from the DTO: CheckConditions sets valid and error state on the
 * composite and on each child, MergeConditions replaces the children with the service's
 * consolidated conditions, and FinalizeConditions runs check, merge and default-filling before
 * writing the children back into the model. Without a service every one of these steps is skipped
 * or reports success.
 */
namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    using ArcGISForCad.Common.FeatureLayer.Condition;
    using ArcGISForCad.Features;
    using ArcGISForCad.Resources.Localization;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// View model for <see cref="CompositeCondition"/>.
    /// </summary>
    internal class CompositeConditionViewModel : ConditionViewModelBase
    {
        /// <summary>
        /// Lazily filled cache shared by all instances; the setter replaces it for every view model
        /// at once.
        /// </summary>
        private static ObservableCollection<Comparison> _comparisonTypes;
        private readonly IConditionService _conditionService;

        /// <summary>
        /// Initializes a new instance of the <see cref="CompositeConditionViewModel"/> class.
        /// Constructor.
        /// </summary>
        /// <param name="conditionBase">CompositeCondition.</param>
        /// <param name="conditionDto">Condition DTO.</param>
        public CompositeConditionViewModel(CompositeCondition conditionBase, ConditionDto conditionDto)
            : base(conditionBase)
        {
            this.ConditionDto = conditionDto;
            // A null DTO leaves the service null, which turns validation, merging and finalizing
            // into no-ops.
            this._conditionService = conditionDto?.ConditionService;
            this.Conditions = new FeatureDatasetObservableCollection<ConditionViewModelBase>(null, null);

            // Plain conditions become ConditionViewModel, nested composites become
            // CompositeConditionViewModel sharing the same DTO, and any other item maps to null.
            foreach (var condition in this.CompositeCondition.Conditions)
            {
                this.Conditions.Add(this.Generator(condition));
            }

            // The command is enabled only while this composite is valid.
            this.Commands.AddCommand(
                "AddNewCondition",
                _ => this.AddCondition(),
                _ => this.IsValid && this.IsCompositeCondition);
        }

        /// <summary>
        /// Gets or sets a list of comparison operators.
        /// </summary>
        public static ObservableCollection<Comparison> ComparisonTypes
        {
            get
            {
                // Built once from every Comparison enum value, in declaration order.
                return _comparisonTypes ??= new ObservableCollection<Comparison>(Enum.GetValues(typeof(Comparison)).Cast<Comparison>().ToList());
            }

            set => _comparisonTypes = value;
        }

        private ConditionDto ConditionDto { get; }

        /// <summary>
        /// Gets a list of condition key DTOs.
        /// </summary>
        public static ICollection<ConditionKeyDto> ConditionKeyDtos
        {
            get
            {
                return ConditionDto.Instance?.CoreSettings?.Keys.Take(4).ToList();
            }
        }

        /// <summary>
        /// Gets current instance.
        /// </summary>
        public CompositeCondition CompositeCondition => this.Instance as CompositeCondition;

        /// <summary>
        /// Gets a list of <see cref="ConditionViewModelBase"/>.
        /// </summary>
        public FeatureDatasetObservableCollection<ConditionViewModelBase> Conditions { get; }

        /// <summary>
        /// Adds a condition.
        /// </summary>
        public void AddCondition()
        {
            // Repeats the command's guard because this method is public and can be called
            // directly.
            if (!this.IsValid || !this.IsCompositeCondition)
            {
                return;
            }

            this.Conditions.Add(ConditionViewModel.Create());
        }

        /// <summary>
        /// Checks conditions.
        /// </summary>
        /// <returns>Check result.</returns>
        internal bool CheckConditions()
        {
            if (this._conditionService == null)
            {
                return true;
            }

            // When the service says no validation is needed, the composite is marked valid and
            // child states are left as they are.
            var conditions = this.Conditions.Select(g => g.Condition).ToList();
            if (!this._conditionService.ShouldValidate(conditions))
            {
                this.IsValid = true;
                this.ErrorMessage = string.Empty;
                return true;
            }

            // Uses the non-short-circuit & so FinalizeCondition runs on every child even after one
            // has failed.
            var result = this.Conditions
                .OfType<ConditionViewModel>()
                .Aggregate(true, (current, conditionVm) => current & conditionVm.FinalizeCondition());

            if (!result)
            {
                this.IsValid = false;
                this.ErrorMessage = Strings.ConditionErrors_ContainsErrors;
                return false;
            }

            // Flags conditions whose value DTO disallows multiples and that hold at least one
            // value, grouped by Source. For example, two such conditions with the same Source form
            // a group of 2, so both are marked invalid.
            var notValidStuff = this.Conditions
                .OfType<ConditionViewModel>()
                .Where(x => x.ConditionValueDto is { AllowMultiple: false } && x.ValuesHashSet.Count > 0)
                .GroupBy(x => x.Source)
                .Where(g => g.Count() > 1)
                .ToList();

            if (notValidStuff.Count > 0)
            {
                foreach (var grouping in notValidStuff)
                {
                    foreach (var conditionVm in grouping)
                    {
                        conditionVm.IsValid = false;
                        conditionVm.ErrorMessage = Strings.ConditionErrors_CanOnlyBeAddedOnce;
                    }
                }

                this.IsValid = false;
                this.ErrorMessage = Strings.ConditionErrors_ConditionsDontSupportMultiple;
                return false;
            }

            // Reached only if finalizing succeeded and no Source is duplicated, so result starts
            // true here; each child is reset to valid or marked invalid from the service check.
            foreach (var conditionVm in this.Conditions)
            {
                if (!this._conditionService.IsValidCondition(conditionVm.Condition).Item1)
                {
                    conditionVm.IsValid = false;
                    conditionVm.ErrorMessage = Strings.ConditionErrors_ConditionInvalid;
                    result = false;
                    this.ErrorMessage = Strings.ConditionErrors_ContainsErrors;
                }
                else
                {
                    conditionVm.IsValid = true;
                    conditionVm.ErrorMessage = string.Empty;
                }
            }

            this.IsValid = result;
            this.ErrorMessage = string.Empty;
            return this.IsValid;
        }

        /// <summary>
        /// Merges conditions.
        /// </summary>
        internal void MergeConditions()
        {
            // Without a service the children are left untouched.
            if (null == this._conditionService)
            {
                return;
            }

            // Each plain child is finalized before its condition is read, so the service
            // consolidates up-to-date values.
            var conditions = this.Conditions.OfType<ConditionViewModel>().Select(x =>
            {
                x.FinalizeCondition();
                return x.Condition;
            }).ToList();
            var merged = this._conditionService.ConsolidateConditions(conditions);

            // The child list is rebuilt only from the consolidated result, as new
            // ConditionViewModel entries.
            this.Conditions.Clear();
            foreach (var condition in merged)
            {
                this.Conditions.Add(new ConditionViewModel(condition));
            }
        }

        /// <summary>
        /// Finalizes condition.
        /// </summary>
        /// <returns>Finalize result.</returns>
        internal bool FinalizeConditions()
        {
            if (this._conditionService == null)
            {
                return true;
            }

            // Captured before checking, so the merge decision uses the conditions as they were on
            // entry.
            var conditions = this.Conditions.Select(g => g.Condition).ToList();
            if (!this.CheckConditions())
            {
                return false;
            }

            if (this._conditionService.ShouldValidate(conditions))
            {
                this.MergeConditions();
            }

            // An empty result is never written back; the service's default condition fills it.
            if (this.Conditions.Count == 0)
            {
                var condition = new ConditionViewModel(this._conditionService.GetDefaultCondition());
                this.Conditions.Add(condition);
            }

            // The model is rewritten from the view models, so their order becomes the model's
            // order.
            this.CompositeCondition.Clear();
            foreach (var conditionViewModel in this.Conditions)
            {
                this.CompositeCondition.AddCondition(conditionViewModel.Condition);
            }

            return true;
        }

        /// <summary>
        /// Removes conditions.
        /// </summary>
        /// <param name="conditionVm">Conditions.</param>
        public void RemoveConditions(IList<ConditionViewModelBase> conditionVm)
        {
            if (conditionVm == null)
            {
                return;
            }

            foreach (var conditionViewModelBase in conditionVm)
            {
                this.Conditions.Remove(conditionViewModelBase);
            }

            foreach (var compositeConditionViewModel in conditionVm.OfType<CompositeConditionViewModel>())
            {
                compositeConditionViewModel.Conditions.Remove(compositeConditionViewModel);
            }

            // Re-validating after removal clears stale flags. For example, removing one of two
            // entries that share a Source lets the remaining entry pass the duplicate check and be
            // reset to valid.
            this.CheckConditions();
        }

        /// <summary>
        /// Uninitializes view model.
        /// </summary>
        public override void Uninitialize()
        {
            this.CompositeCondition.ItemAdded -= this.Conditions.ItemAdded<ConditionBase>;
            this.CompositeCondition.ItemRemoved -= this.Conditions.ItemRemoved<ConditionBase>;
            // Each child is uninitialized as well, so nested composites release their own children
            // recursively.
            foreach (var conditionVM in this.Conditions)
            {
                conditionVM.Uninitialize();
            }
        }

        /// <summary>
        /// Generates a view model based on passed object.
        /// </summary>
        /// <param name="item">Object to be wrapped.</param>
        /// <returns>View model.</returns>
        private ConditionViewModelBase Generator(object item)
        {
            if (item is Condition condition)
            {
                return new ConditionViewModel(condition);
            }

            return item is CompositeCondition compositeCondition
                ? new CompositeConditionViewModel(compositeCondition, this.ConditionDto)
                : (ConditionViewModelBase)null;
        }
    }
}
