namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    using ArcGISForCad.Common.FeatureLayer.Condition;

    /// <summary>
    /// ViewModel for <see cref="ConditionBase"/>.
    /// </summary>
    internal abstract class ConditionViewModelBase : FeatureDatasetViewModelBase<ConditionBase>
    {
        private bool _isValid;
        private string _errorMessage;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConditionViewModelBase"/> class.
        /// </summary>
        /// <param name="baseObject">Instance.</param>
        protected ConditionViewModelBase(CompositeCondition baseObject)
            : base(baseObject)
        {
            // Exactly one of IsCompositeCondition and IsCondition is true, fixed by which
            // constructor ran; neither can change later.
            this.IsCompositeCondition = true;
            this.IsCondition = false;
            // New conditions start valid so no error shows before the first check.
            this.IsValid = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConditionViewModelBase"/> class.
        /// </summary>
        /// <param name="baseObject">Instance.</param>
        protected ConditionViewModelBase(Condition baseObject)
            : base(baseObject)
        {
            this.IsCompositeCondition = false;
            this.IsCondition = true;
            this.IsValid = true;
        }

        /// <summary>
        /// Gets instance for <see cref="Condition"/>.
        /// </summary>
        public Condition Condition => Instance as Condition;

        /// <summary>
        /// Gets a value indicating whether condition is a composite condition.
        /// </summary>
        public bool IsCompositeCondition { get; }

        /// <summary>
        /// Gets a value indicating whether condition is a condition with single <see cref="Condition.Value"/>.
        /// </summary>
        public bool IsCondition { get; }

        /// <summary>
        /// Uninitializes the view model.
        /// </summary>
        public virtual void Uninitialize()
        {
        }

        /// <summary>
        /// Gets or sets a message if condition is not valid.
        /// </summary>
        public string ErrorMessage
        {
            get => this._errorMessage;
            // Set raises change notification so bound error text updates.
            set => this.Set(nameof(this.ErrorMessage), ref this._errorMessage, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether condition is valid.
        /// </summary>
        public bool IsValid
        {
            get => this._isValid;
            set => this.Set(nameof(this.IsValid), ref this._isValid, value);
        }
    }
}
