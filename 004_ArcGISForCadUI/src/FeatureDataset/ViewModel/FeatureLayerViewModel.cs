/*
 * Backs a panel for one feature layer. It builds one schema view model for the parent layer,
 * followed by one for each subtype sublayer, and registers named commands. Most commands hand the
 * chosen schema to the session's feature layer service, or the whole layer when the parameter is
 * not a schema. The constructor primes the selection and derived dictionaries through
 * UpdateViewModel, then subscribes to map and layer property changes so sharing, lock state and
 * sublayer lists stay current. Name edits are sanitized and checked by CheckName.
 * CommitFeatureLayer then applies name, fields and filter in a fixed order. Web layers get extra
 * commands and display dictionaries; other layers leave those dictionaries empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Services;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    internal class FeatureLayerViewModel : FeatureDatasetViewModelBase<AfcFeatureLayer>
    {
        #region Fields

        /// <summary>
        /// Read from the current session on every access rather than cached. Calls made through ?.
        /// become no-ops when the session has no service.
        /// </summary>
        protected static IFeatureLayerService FeatureLayerService => AfcSession.CurrentSession.FeatureLayerService;
        /// <summary>
        /// Document passed to every service call; its Map is also observed for coordinate system
        /// changes.
        /// </summary>
        protected AfcDocument Doc;

        /// <summary>
        /// Taken once in the constructor and handed to every CompositeConditionViewModel this class
        /// creates.
        /// </summary>
        private readonly ConditionDto _conditionDto;
        /// <summary>
        /// Starts true so the commit state is enabled before the name has ever been checked.
        /// </summary>
        private bool _isNameValid = true;
        /// <summary>
        /// Created lazily by CompositeConditionViewModel or replaced by UpdateConditionViewModel;
        /// it edits a copy of the layer's FilterExpression until a commit or preview writes it
        /// back.
        /// </summary>
        private CompositeConditionViewModel _compositeConditionViewModel;
        /// <summary>
        /// Cached selected schema view model, set by UpdateViewModel and
        /// UpdateViewModelForSublayerSwitch.
        /// </summary>
        private FeatureSchemaViewModel _featureSchemaViewModel;
        /// <summary>
        /// True only while Remove is calling the service, which disables the Remove command during
        /// that call.
        /// </summary>
        private bool _isDeleting;
        private bool _isSharingEnabled;
        /// <summary>
        /// Edited name kept apart from FeatureLayer.Name until commit; any difference between the
        /// two drives the rename in CommitFeatureLayer and the uniqueness rule in CheckName.
        /// </summary>
        protected string _name;
        private string _nameErrorMessage;
        private FeatureSchemaViewModel _selectedFeatureSchemaViewModel;
        private bool _currentElevationSupport;
        /// <summary>
        /// Cached result of UpdateSetLayerSupport, recomputed in the constructor, OpenProperties
        /// and NotifyProperties.
        /// </summary>
        private bool _currentSetLayerSupport;

        #endregion

        #region Constructor

        /// <summary>
        /// When subLayer is given, the schema view model wrapping that sublayer is selected;
        /// otherwise the parent layer's schema is selected.
        /// </summary>
        public FeatureLayerViewModel(AfcDocument afcDoc, AfcFeatureLayer featureLayer, AfcSubtypeLayer subLayer = null)
            : base(featureLayer)
        {
            if (featureLayer == null)
            {
                throw new ArgumentNullException(@"featureLayer must not be null.");
            }

            _conditionDto = ConditionDto.Instance;

            Doc = afcDoc;
            // Seeds the edited name from the layer, so CheckName initially sees no rename.
            _name = FeatureLayer.Name;

            // Short-circuits to false when the session has no service, so the service method is
            // not called on null.
            SupportsElevateToField = ((FeatureLayerService != null) &&
                FeatureLayerService.SupportsElevateToField(featureLayer));
            // The cast requires every sublayer to be an AfcSubtypeLayer; any other type throws
            // InvalidCastException here.
            SubLayers = new System.Collections.ObjectModel.ObservableCollection<SubFeatureLayerViewModel>(
                featureLayer.SubLayers.Select(f => new SubFeatureLayerViewModel((AfcSubtypeLayer)f, this)));

            // Index 0 always holds the parent layer, followed by the sublayers in their own order.
            RelevantFeatureSchemaViewModels = new System.Collections.ObjectModel.ObservableCollection<FeatureSchemaViewModel>();

            RelevantFeatureSchemaViewModels.Add(new FeatureSchemaViewModel(featureLayer));

            foreach (var subLayerItem in featureLayer.SubLayers)
            {
                RelevantFeatureSchemaViewModels.Add(new FeatureSchemaViewModel(subLayerItem as IFeatureSchema));
            }

            // With no subLayer the first entry, the parent, is chosen. Otherwise the match uses
            // reference equality on the schema; if nothing matches the selection is null and
            // FeatureSchema falls back to the whole layer. Setting this property also runs
            // UpdateViewModelForSublayerSwitch.
            SelectedFeatureSchemaViewModel = (subLayer == null) ?
                RelevantFeatureSchemaViewModels.FirstOrDefault() :
                RelevantFeatureSchemaViewModels.FirstOrDefault(fsvm => (fsvm.FeatureSchema == subLayer));

            // Runs after the selection is set so the cached schema view model and dictionaries
            // reflect it. It also rebuilds the condition view model and the branch and web
            // property dictionaries, which a later sublayer switch leaves untouched.
            UpdateViewModel();

            Commands.AddCommand(@"OpenAttributeTable", OpenAttributesTable);
            // ManageSymbol and RedrawSymbol are enabled only when the parent layer's geometry is
            // Point, whichever sublayer is selected.
            Commands.AddCommand(@"ManageSymbol", ManageSymbol, x => IsPoint);
            Commands.AddCommand(@"RedrawSymbol", RedrawFeatures, x => IsPoint);
            Commands.AddCommand(@"SelectAllFeatures", SelectAllFeatures);
            Commands.AddCommand(@"SelectObjects", SelectObjects);
            Commands.AddCommand(@"SelectByAttributes", SelectByAttributes);
            Commands.AddCommand(@"ZoomAll", ZoomAll);
            Commands.AddCommand(@"Identify", Identify);
            Commands.AddCommand(@"OpenProperties", OpenProperties);
            // Always labels the whole layer, regardless of the command parameter.
            Commands.AddCommand(@"GenerateLabel", x => FeatureLayerService.GenerateLabels(Doc, FeatureLayer));
            Commands.AddCommand(@"PickLabel", PickLabel);
            // Passes every layer on the map that supports elevation, and is enabled only while
            // SupportsElevateToField is true.
            Commands.AddCommand(@"ElevateToField", x => FeatureLayerService.ElevateToField(Doc, FeatureLayer, Doc.Map.GetElevateToFieldSupportedLayers()), o => SupportsElevateToField);
            Commands.AddCommand(@"CreateFeature", CreateFeature);

            Commands.AddCommand(@"Preview", Preview);
            Commands.AddCommand(@"Share", Share);

            // Web, multipatch and annotation layers can never be shared; for other layers sharing
            // is enabled only while the map's coordinate system is known.
            if (!IsShareableLayer)
            {
                IsSharingEnabled = false;
            }
            else
            {
                IsSharingEnabled = !Doc.Map.IsUnknownWkt;
            }

            // Only a change to the map's Wkt property re-evaluates sharing; other map changes, and
            // non-shareable layers, are ignored.
            Doc.Map.PropertyChanged += (sender, args) =>
            {
                if (!IsShareableLayer)
                {
                    return;
                }

                if (args.PropertyName == @"Wkt")
                {
                    IsSharingEnabled = !Doc.Map.IsUnknownWkt;
                }
            };
            // Apply commits without closing, Commit closes only when the commit succeeds, and
            // Cancel closes without committing.
            Commands.AddCommand(@"Remove", x => Remove(), y => !_isDeleting);
            Commands.AddCommand(@"Apply", x => CommitFeatureLayer());
            Commands.AddCommand(@"Cancel", x => Cancel());
            Commands.AddCommand(@"Commit", x => CommitAndClose());
            // Captured once, since the property has no setter; later changes on the layer are not
            // reflected.
            IsWebFeatureLayer = FeatureLayer.IsWebFeatureLayer;

            // Must run after IsWebFeatureLayer is assigned, because UpdateSetLayerSupport reads
            // it. Before that, the flag would still be false and the ServiceSupportsEditing
            // condition would be skipped.
            SetLayerSupport = UpdateSetLayerSupport();
            Commands.AddCommand(@"SetAsCurrentLayer", SetAsCurrentLayer, x => SetLayerSupport);
            // Non-web layers stop here. The commands below, the layer PropertyChanged
            // subscription, and Extract, ViewAttachments and ViewServiceProperties are registered
            // only for web layers.
            if (!IsWebFeatureLayer)
            {
                return;
            }

            Commands.AddCommand(@"AssignSymbolLayer", x => AssignSymbolLayer());
            Commands.AddCommand(@"ToggleVisibility", x => ToggleVisibility());
            Commands.AddCommand(@"Synchronize", x => Synchronize());
            Commands.AddCommand(@"DiscardEdits", x => DiscardEdits());
            Commands.AddCommand(@"BranchVersionCreate", async x => await BranchVersionCreateAsync());
            Commands.AddCommand(@"BranchVersionManage", async x => await BranchVersionManageAsync());
            Commands.AddCommand(@"FeatureLayerTemplateCreate", x => FeatureLayerTemplateCreate());
            Commands.AddCommand(@"ChangeDefinitionQuery", x => ChangeDefinitionQuery());
            // Locking can be toggled only while the service supports editing.
            Commands.AddCommand(@"SetLocked", x => ToggleLocked(),
                x => ServiceSupportsEditing);

            // Lock or editing changes refresh the dependent flags; a Subtypes change rebuilds both
            // sublayer collections. Other property names are ignored.
            FeatureLayer.PropertyChanged += (sender, args) =>
            {
                if ((args.PropertyName == @"IsLocked") || (args.PropertyName == @"ServiceSupportsEditing"))
                {
                    NotifyProperties();
                }

                if (args.PropertyName != @"Subtypes")
                {
                    return;
                }

                SubLayers.Clear();
                RelevantFeatureSchemaViewModels.Clear();
                // The parent layer schema is added first, whatever is currently selected.
                RelevantFeatureSchemaViewModels.Add(new FeatureSchemaViewModel(featureLayer));

                // Both collections are filled in the same loop, so SubLayers[i] and
                // RelevantFeatureSchemaViewModels[i + 1] describe the same sublayer, matching the
                // constructor's layout.
                foreach (var changedSubLayer in featureLayer.SubLayers)
                {
                    SubLayers.Add(new SubFeatureLayerViewModel((AfcSubtypeLayer)changedSubLayer, this));
                    RelevantFeatureSchemaViewModels.Add(new FeatureSchemaViewModel(changedSubLayer as IFeatureSchema));
                }
            };
            Commands.AddCommand(@"Extract", x => Extract());
            Commands.AddCommand(@"ViewAttachments", ViewAttachments);
            // Opens the layer's property URI with the system's default handler; does nothing when
            // the URI is null or blank.
            Commands.AddCommand(@"ViewServiceProperties", x =>
            {
                var propertyUri = FeatureLayer.PropertyUri?.AbsoluteUri;

                if (string.IsNullOrWhiteSpace(propertyUri))
                {
                    return;
                }

                SystemProcess.Start(propertyUri);
            });
        }

        #endregion

        #region Properties

        #region Public Properties

        public string Name
        {
            get => _name;
            // Ignored for web layers. Set returns false when the value is unchanged, and in that
            // case no sanitizing or validation runs.
            set
            {
                if (IsWebFeatureLayer)
                {
                    return;
                }

                if (!Set(nameof(Name), ref _name, value))
                {
                    return;
                }

                // Folds over each invalid character and replaces every occurrence with '_'; for
                // example, if '/' were among them, "Roads/Main" would become "Roads_Main".
                var result = AfcFeatureLayer.InvalidCharacters.Aggregate(_name,
                    (current, invalidCharacter) =>
                        current.Replace(invalidCharacter, '_'));

                // The sanitized value goes straight into the field without a further Name
                // notification.
                if (!_name.Equals(result))
                {
                    _name = result;
                }

                // Validation runs on the sanitized name, and the commit state is refreshed
                // afterwards.
                CheckName();
                Notify(@"CanCommitFeatureLayer");
            }
        }

        /// <summary>
        /// Empty for non-web layers; for web layers, the layer's DefinitionExpression.
        /// </summary>
        public string DefinitionQuery
        {
            get
            {
                if (!FeatureLayer.IsWebFeatureLayer)
                {
                    return string.Empty;
                }

                return ((AfcWebFeatureLayer)FeatureLayer).DefinitionExpression;
            }
        }

        public GeometryType GeometryType
        {
#pragma warning disable S3237
            // Always the parent layer's geometry, not the selected sublayer's.
            get => FeatureLayer.GeometryType;
#pragma warning restore S3237
            set
            {
            }
        }

        /// <summary>
        /// Uses the command parameter when it is a schema, otherwise the whole layer.
        /// </summary>
        private void CreateFeature(object obj)
        {
            FeatureLayerService?.CreateFeature(Doc, obj as IFeatureSchema ?? FeatureLayer);
        }

        public ObservableDictionary<string, string> BranchVersionDisplayProperties
        {
            get => _branchVersionDisplayProperties;
            private set => Set(nameof(BranchVersionDisplayProperties), ref _branchVersionDisplayProperties, value);
        }

        /// <summary>
        /// Empty for non-web layers; null for a web layer whose BranchName is null.
        /// </summary>
        public string CurrentBranchVersion
        {
            get
            {
                if (!FeatureLayer.IsWebFeatureLayer)
                {
                    return string.Empty;
                }

                return ((AfcWebFeatureLayer)FeatureLayer).BranchName?.ToString();
            }
        }

        public FeatureSchemaViewModel SelectedFeatureSchemaViewModel
        {
            get => _selectedFeatureSchemaViewModel;
            // The sublayer refresh runs on every assignment, even when Set reports no change.
            set
            {
                Set(nameof(SelectedFeatureSchemaViewModel), ref _selectedFeatureSchemaViewModel, value);
                UpdateViewModelForSublayerSwitch();
            }
        }

        /// <summary>
        /// Falls back to the parent layer when nothing is selected.
        /// </summary>
        public IFeatureSchema FeatureSchema =>
            SelectedFeatureSchemaViewModel?.FeatureSchema ?? FeatureLayer;

        /// <summary>
        /// True unless the selected schema is a subtype sublayer.
        /// </summary>
        public bool IsParentLayerContext => !(FeatureSchema is AfcSubtypeLayer);

        public bool SupportsAttachments
        {
            get
            {
                if (!FeatureLayer.IsWebFeatureLayer)
                {
                    return false;
                }

                return ((AfcWebFeatureLayer)FeatureLayer).GetSupportsAttachments();
            }
        }

        public bool SupportsBranchVersions
        {
            get
            {
                if (!FeatureLayer.IsWebFeatureLayer)
                {
                    return false;
                }

                return ((AfcWebFeatureLayer)FeatureLayer).SupportsBranchVersions;
            }
        }

        /// <summary>
        /// Branch options are shown only for the parent layer of a layer that supports branch
        /// versions.
        /// </summary>
        public bool ShowBranchVersionOptions => SupportsBranchVersions && IsParentLayerContext;

        public bool SupportsCreateFeature => !IsAnnotation && !IsMultiPatch;

        public bool SupportsCurves
        {
            get
            {
                if (!FeatureLayer.IsWebFeatureLayer)
                {
                    return false;
                }

                return ((AfcWebFeatureLayer)FeatureLayer).HasCurves;
            }
        }

        public bool SupportsElevateToField
        {
            get => FeatureLayerService.SupportsElevateToField(FeatureLayer);
            set => Set(nameof(SupportsElevateToField), ref _currentElevationSupport, value);
        }

        public bool SupportsZs
        {
            get
            {
                if (!FeatureLayer.IsWebFeatureLayer)
                {
                    return false;
                }

                return ((AfcWebFeatureLayer)FeatureLayer).HasZ;
            }
        }

        public bool SetLayerSupport
        {
            get => _currentSetLayerSupport;
            set => Set(nameof(SetLayerSupport), ref _currentSetLayerSupport, value);
        }

        /// <summary>
        /// Requires a geometry that allows creation, an unlocked layer, and a layer the service can
        /// activate as a symbol layer.
        /// </summary>
        public bool IsCreateFeatureEnabled =>
            SupportsCreateFeature && !IsLocked &&
            FeatureLayerService.SupportsSymbolLayerActivation(Doc, FeatureLayer);

        public bool SupportsGenerateLabel => !IsAnnotation && !IsMultiPatch;

        public bool SupportsSymbols => FeatureLayerService.SupportsSymbolLayerActivation(Doc, FeatureLayer);

        public ObservableDictionary<string, string> WebFeatureLayerDisplayProperties
        {
            get => _webFeatureLayerDisplayProperties;
            private set => Set(nameof(WebFeatureLayerDisplayProperties), ref _webFeatureLayerDisplayProperties, value);
        }

        public ObservableDictionary<string, string> WebFeatureLayerConfigurationDisplayProperties
        {
            get => _webFeatureLayerConfigurationDisplayProperties;
            private set => Set(nameof(WebFeatureLayerConfigurationDisplayProperties), ref _webFeatureLayerConfigurationDisplayProperties, value);
        }

        /// <summary>
        /// If the conditions cannot be finalized, the layer's filter is left unchanged. Otherwise
        /// the filter is written to the layer immediately, before Apply, and all features are
        /// selected and zoomed to.
        /// </summary>
        internal virtual void Preview(object obj)
        {
            try
            {
                if (!CompositeConditionViewModel.FinalizeConditions())
                {
                    return;
                }

                Instance.FilterExpression = CompositeConditionViewModel.CompositeCondition;
                FeatureLayerService?.SelectAllFeaturesAndZoom(Doc, FeatureLayer);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// No-op for web layers. The candidate list passed to the service excludes annotation and
        /// multipatch layers on the map.
        /// </summary>
        private void Share(object obj)
        {
            if (IsWebFeatureLayer)
            {
                return;
            }

            FeatureLayerService?.ShareAsFeatureServiceAsync(
                Doc, new List<AfcDocumentFeatureLayer> { this.FeatureLayer as AfcDocumentFeatureLayer },
                Doc.Map.DocumentFeatureLayers.Where(g => g.GeometryType != GeometryType.Annotation && g.GeometryType != GeometryType.MultiPatch).ToList());
        }

        public bool IsShareableLayer => !this.IsWebFeatureLayer && this.GeometryType != GeometryType.MultiPatch &&
            this.GeometryType != GeometryType.Annotation;

        public bool IsSharingEnabled
        {
            get => _isSharingEnabled;
            set => Set(nameof(IsSharingEnabled), ref _isSharingEnabled, value);
        }

        public bool CanCommitFeatureLayer => IsNameValid;

        public bool IsNameValid
        {
            get => _isNameValid;
            set
            {
                // CanCommitFeatureLayer is raised only when validity actually changes.
                if (!Set(nameof(IsNameValid), ref _isNameValid, value))
                {
                    return;
                }

                Notify(@"CanCommitFeatureLayer");
            }
        }

        public string NameErrorMessage
        {
            get => _nameErrorMessage;
            set => Set(nameof(NameErrorMessage), ref _nameErrorMessage, value);
        }

        /// <summary>
        /// An empty or whitespace name fails first. A name the document already contains fails only
        /// for a new layer or when it differs from the layer's current name. For example, keeping
        /// "Roads" on the existing "Roads" layer passes, while renaming it to an existing "Rivers"
        /// fails. The lookup uses the standardized name, but the rename comparison uses the raw
        /// strings.
        /// </summary>
        protected bool CheckName()
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                IsNameValid = false;
                NameErrorMessage = Strings.Error_NameCannotBeEmpty;
                return false;
            }

            // The == true comparison treats a missing service as "name not found".
            if (FeatureLayerService?.ContainsFeatureLayer(Doc, AfcFeatureLayer.StandardizeName(Name)) == true)
            {
                if (IsNewFeatureLayer ||
                    (FeatureLayer.Name != Name))
                {
                    IsNameValid = false;
                    NameErrorMessage = Strings.Error_NonUniqueLayerName;
                    return false;
                }
            }

            IsNameValid = true;
            NameErrorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Set only by derived classes; it decides whether a name already in the document is
        /// rejected even when unchanged.
        /// </summary>
        public bool IsNewFeatureLayer { get; protected set; }

        /// <summary>
        /// Created on first access from the layer's current filter expression.
        /// </summary>
        public CompositeConditionViewModel CompositeConditionViewModel =>
            _compositeConditionViewModel ??
            (_compositeConditionViewModel = new CompositeConditionViewModel(Instance.FilterExpression, _conditionDto));

        public AfcFeatureLayer FeatureLayer => Instance;
        public System.Collections.ObjectModel.ObservableCollection<SubFeatureLayerViewModel> SubLayers { get; }
        public System.Collections.ObjectModel.ObservableCollection<FeatureSchemaViewModel> RelevantFeatureSchemaViewModels { get; }
        /// <summary>
        /// Without a cached instance, a new view model is built on every access and is not stored.
        /// </summary>
        public FeatureSchemaViewModel FeatureSchemaViewModel => _featureSchemaViewModel ?? new FeatureSchemaViewModel(FeatureSchema);

        public bool IsAnnotation => Instance.GeometryType == GeometryType.Annotation;

        public bool IsMultiPatch => Instance.GeometryType == GeometryType.MultiPatch;
        public bool IsPoint => Instance.GeometryType == GeometryType.Point;
        public bool IsPolygon => Instance.GeometryType == GeometryType.Polygon;
        public bool IsPolyline => Instance.GeometryType == GeometryType.Polyline;

        public bool IsWebFeatureLayer { get; }

        /// <summary>
        /// Always false for non-web layers.
        /// </summary>
        public bool IsLocked
        {
            get
            {
                if (((AfcFeatureLayer)FeatureLayer) is AfcWebFeatureLayer layer)
                {
                    return layer.IsLocked;
                }

                return false;
            }
        }

        /// <summary>
        /// Always false for non-web layers.
        /// </summary>
        public bool ServiceSupportsEditing
        {
            get
            {
                if (((AfcFeatureLayer)FeatureLayer) is AfcWebFeatureLayer layer)
                {
                    return layer.ServiceSupportsEditing;
                }

                return false;
            }
        }

        #endregion

        #endregion

        #region Commands

        /// <summary>
        /// Releases the cached schema and condition view models and resets CloseTrigger.
        /// </summary>
        public override void Unsubscribe()
        {
            _featureSchemaViewModel?.Unsubscribe();
            _compositeConditionViewModel?.Uninitialize();
            CloseTrigger = false;
        }

        #endregion

        #region Methods
        #region Public Methods
        /// <summary>
        /// Full refresh. Compared with UpdateViewModelForSublayerSwitch, it also rebuilds the
        /// condition view model, the branch properties and the web layer properties.
        /// </summary>
        internal void UpdateViewModel()
        {
            _featureSchemaViewModel = SelectedFeatureSchemaViewModel;
            Notify(nameof(FeatureSchemaViewModel));

            Notify(nameof(IsParentLayerContext));

            Notify(nameof(ShowBranchVersionOptions));
            UpdateConditionViewModel();
            UpdateBranchVersionDisplayProperties();
            UpdateWebFeatureLayerConfigurationDisplayProperties();
            UpdateWebFeatureLayerDisplayProperties();
        }

        /// <summary>
        /// Lighter refresh used when the selection changes; only the configuration rows depend on
        /// the selected schema's symbol.
        /// </summary>
        internal void UpdateViewModelForSublayerSwitch()
        {
            _featureSchemaViewModel = SelectedFeatureSchemaViewModel;
            Notify(nameof(FeatureSchemaViewModel));

            Notify(nameof(IsParentLayerContext));

            Notify(nameof(ShowBranchVersionOptions));
            UpdateWebFeatureLayerConfigurationDisplayProperties();
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Closes without writing the edited name, conditions or fields back to the layer.
        /// </summary>
        private void Cancel()
        {
            CloseTrigger = true;
        }

        protected void CommitAndClose()
        {
            if (CommitFeatureLayer())
            {
                CloseTrigger = true;
            }
        }

        /// <summary>
        /// Order matters: name validation, then the rename, then condition finalization, new
        /// fields, the filter and finally the service commit. A failure at condition finalization
        /// returns false after the rename has already been applied.
        /// </summary>
        internal bool CommitFeatureLayer()
        {
            if (!CheckName())
            {
                return false;
            }

            if (FeatureLayer.Name != Name)
            {
                // Only an explicit false from the service stops the commit; a missing service
                // yields null and the commit continues.
                if (FeatureLayerService?.TryChangeFeatureLayerName(Doc, FeatureLayer as AfcDocumentFeatureLayer, Name) == false)
                {
                    return false;
                }
            }

            if (!CompositeConditionViewModel.FinalizeConditions())
            {
                return false;
            }

            FeatureSchemaViewModel.CommitNewFields();

            Instance.FilterExpression = CompositeConditionViewModel.CompositeCondition;

            FeatureLayerService?.CommitFeatureLayer(Doc, FeatureLayer);
            return true;
        }

        /// <summary>
        /// Uses the selected schema. For example, an unlocked web layer whose service does not
        /// support editing gives false, while a non-web layer ignores the editing condition.
        /// </summary>
        private bool UpdateSetLayerSupport() => !IsLocked && FeatureLayerService.SupportsSymbolLayerActivation(Doc, FeatureSchema) && (!IsWebFeatureLayer || ServiceSupportsEditing);

        /// <summary>
        /// After the assignment dialog, the condition view model is rebuilt from the layer's
        /// filter, which drops unfinalized condition edits, and the symbol layer row is refreshed.
        /// </summary>
        private void AssignSymbolLayer()
        {
            FeatureLayerService?.OpenFeatureLayerSymbolLayerAssign(Doc, FeatureSchema);
            UpdateConditionViewModel();
            UpdateWebFeatureLayerConfigurationDisplayProperties();
        }

        private void ManageSymbol(object param)
        {
            var featureLayerSchema = param as IFeatureSchema;

            FeatureLayerService?.ManageSymbol(Doc, featureLayerSchema ?? FeatureSchema);
            UpdateWebFeatureLayerConfigurationDisplayProperties();
        }

        private void RedrawFeatures(object param)
        {
            var featureSchema = param as IFeatureSchema ?? FeatureLayer;

            // Redraws using the schema's own current symbol type and descriptor.
            FeatureLayerService?.RedrawFeatures(Doc, featureSchema, featureSchema.Symbol.SymbolType, featureSchema.Symbol.SymbolDescriptor);
        }

        /// <summary>
        /// The branch display row is refreshed only after the dialog task completes.
        /// </summary>
        private async System.Threading.Tasks.Task BranchVersionCreateAsync()
        {
            await FeatureLayerService?.OpenBranchVersionCreate(this.FeatureLayer as AfcWebFeatureLayer);
            this.UpdateBranchVersionDisplayProperties();
        }

        private async System.Threading.Tasks.Task BranchVersionManageAsync()
        {
            await FeatureLayerService?.OpenBranchVersionManage(this.FeatureLayer as AfcWebFeatureLayer);
            this.UpdateBranchVersionDisplayProperties();
        }

        private void ChangeDefinitionQuery()
        {
            FeatureLayerService?.OpenDefinitionQuerySet(this.FeatureLayer as AfcWebFeatureLayer);
            UpdateWebFeatureLayerConfigurationDisplayProperties();
        }

        private void DiscardEdits()
        {
            FeatureLayerService?.DiscardEdits(
                Doc, new List<AfcWebFeatureLayer> { this.FeatureLayer as AfcWebFeatureLayer });
        }

        private void Extract()
        {
            FeatureLayerService?.Extract(
                Doc, new List<AfcWebFeatureLayer> { this.FeatureLayer as AfcWebFeatureLayer });
        }

        private void FeatureLayerTemplateCreate()
        {
            FeatureLayerService?.CreateFeatureLayerPropertyTemplate(Doc, FeatureSchema);
        }

        private void Identify(object param)
        {
            var featureSchema = param as IFeatureSchema;
            FeatureLayerService?.Identify(Doc, featureSchema ?? FeatureLayer);
        }

        private void OpenAttributesTable(object param)
        {
            var featureSchema = param as IFeatureSchema;
            FeatureLayerService?.OpenAttributeTable(Doc, featureSchema ?? FeatureLayer);
        }

        /// <summary>
        /// The dialog receives the parameter only when it is a web subtype layer, otherwise null.
        /// Afterwards, the flags it may affect are re-raised and SetLayerSupport is recomputed.
        /// </summary>
        private async void OpenProperties(object param)
        {
            var subLayer = param as AfcWebSubtypeLayer;

            await FeatureLayerService?.OpenProperties(Doc, FeatureLayer, subLayer);

            Notify("IsCreateFeatureEnabled");
            Notify("SupportsElevateToField");
            Notify("SupportsSymbols");
            Notify("Name");
            SetLayerSupport = UpdateSetLayerSupport();
        }

        private void PickLabel(object param)
        {
            var featureLayerSchema = param as IFeatureSchema;
            FeatureLayerService?.PickLabel(Doc, featureLayerSchema ?? FeatureLayer);
        }

        /// <summary>
        /// The flag is reset after the service call returns; an exception from the call would leave
        /// it set.
        /// </summary>
        private void Remove()
        {
            _isDeleting = true;

            FeatureLayerService?.RemoveFeatureLayer(
                Doc, new List<AfcFeatureLayer> { FeatureLayer }, true);

            _isDeleting = false;
        }

        private void SelectAllFeatures(object param)
        {
            var featureLayerSchema = param as IFeatureSchema;
            FeatureLayerService?.SelectAllFeatures(Doc, featureLayerSchema ?? FeatureLayer);
        }

        private void SelectByAttributes(object param)
        {
            var featureLayerSchema = param as IFeatureSchema;

            FeatureLayerService?.SelectByAttributes(Doc, featureLayerSchema ?? FeatureLayer, null);
        }

        private void SelectObjects(object param)
        {
            var featureLayerSchema = param as IFeatureSchema;
            FeatureLayerService?.SelectFeatureObjects(Doc, featureLayerSchema ?? FeatureLayer);
        }

        private void Synchronize()
        {
            FeatureLayerService?.Synchronize(
                Doc, new List<AfcWebFeatureLayer> { this.FeatureLayer as AfcWebFeatureLayer }, true);
        }

        /// <summary>
        /// Activates the parameter schema when given, otherwise the whole layer.
        /// </summary>
        private void SetAsCurrentLayer(object obj)
        {
            var feature = (obj as IFeatureSchema);

            FeatureLayerService?.ActivateSymbolLayer(Doc, feature ?? FeatureLayer);
        }

        /// <summary>
        /// No-op for non-web layers; requests the opposite of the current lock state, then
        /// refreshes dependent flags.
        /// </summary>
        private void ToggleLocked()
        {
            var webFeatureLayer = FeatureLayer as AfcWebFeatureLayer;
            if (webFeatureLayer == null)
            {
                return;
            }

            FeatureLayerService?.SetLocked(Doc, new List<AfcWebFeatureLayer> { webFeatureLayer }, !webFeatureLayer.IsLocked);
            NotifyProperties();
        }

        private void ToggleVisibility()
        {
            // Requests the opposite of the layer's current visibility.
            FeatureLayerService?.ToggleVisibility(Doc, new List<AfcFeatureLayer> { FeatureLayer }, !FeatureLayer.IsVisible);
        }

        /// <summary>
        /// Replaces the dictionary only for layers that support branch versions; otherwise the
        /// earlier dictionary, initially empty, stays in place.
        /// </summary>
        private void UpdateBranchVersionDisplayProperties()
        {
            if (SupportsBranchVersions)
            {
                BranchVersionDisplayProperties = new ObservableDictionary<string, string>
                {
                    [Strings.BranchVersion_CurrentBranch] = CurrentBranchVersion
                };
            }
        }

        /// <summary>
        /// Rebuilds from the layer's current FilterExpression, discarding any unfinalized edits in
        /// the previous instance.
        /// </summary>
        private void UpdateConditionViewModel()
        {
            _compositeConditionViewModel = new CompositeConditionViewModel(Instance.FilterExpression, _conditionDto);
        }

        /// <summary>
        /// Rows are built in a fixed order from the parent layer, whatever sublayer is selected.
        /// Attachment support appears only when the layer is connected, and the subtype field only
        /// when custom sublayers are unsupported, shown as an empty string when there is none.
        /// </summary>
        private void UpdateWebFeatureLayerDisplayProperties()
        {
            var webFeatureLayer = FeatureLayer as AfcWebFeatureLayer;
            if (webFeatureLayer is null)
            {
                return;
            }

            WebFeatureLayerDisplayProperties = new ObservableDictionary<string, string>
            {
                [Strings.FeatureClass_GeometryType]
                    = GeometryType.ToString(),
                [Strings.WebFeatureLayerProperties_UI_URL] =
                    FeatureLayer.PropertyUri?.ToString(),
                [Strings.Common_CoordinateSystem]
                    = FeatureLayer.ServiceSpatialReferenceString,
                [Strings.WebFeatureLayerProperties_UI_SupportsZ]
                    = SupportsZs.ToString(),
                [Strings.WebFeatureLayerProperties_UI_SupportsTrueCurves]
                    = SupportsCurves.ToString()
            };

            if (FeatureLayer.IsConnected)
            {
                WebFeatureLayerDisplayProperties.Add(
                    Strings.WebFeatureLayerProperties_UI_SupportsAttachments,
                    SupportsAttachments.ToString());
            }

            WebFeatureLayerDisplayProperties.Add(
                Strings.WebFeatureLayerProperties_UI_SupportsBranchVersioning,
                SupportsBranchVersions.ToString());

            WebFeatureLayerDisplayProperties.Add(
                Strings.WebFeatureLayerProperties_UI_ServiceSupportsEditing,
                ServiceSupportsEditing.ToString());

            if (!webFeatureLayer.SupportsCustomSublayers)
            {
                WebFeatureLayerDisplayProperties.Add(
                    Strings.WebFeatureLayerProperties_UI_SubtypeField,
                    (FeatureLayer.SubtypeField?.FieldName ?? string.Empty));
            }
        }

        /// <summary>
        /// The symbol comes from the selected schema, so switching sublayers changes the symbol
        /// rows. Point symbol rows depend on the parent geometry, and lock and query rows appear
        /// only in parent context.
        /// </summary>
        private void UpdateWebFeatureLayerConfigurationDisplayProperties()
        {
            var symbol = FeatureSchema.Symbol;

            if (IsWebFeatureLayer)
            {
                WebFeatureLayerConfigurationDisplayProperties = new ObservableDictionary<string, string>
                {
                    [Strings.WebFeatureLayerProperties_UI_SymbolLayer] = symbol.LayerName
                };

                if (IsPoint)
                {
                    WebFeatureLayerConfigurationDisplayProperties
                        .Add(Strings.WebFeatureLayerProperties_UI_DefaultSymbolType,
                             symbol.SymbolType);

                    WebFeatureLayerConfigurationDisplayProperties
                        .Add(Strings.WebFeatureLayerProperties_UI_DefaultSymbolDescription,
                             symbol.SymbolDescriptor);
                }

                if (IsParentLayerContext)
                {
                    WebFeatureLayerConfigurationDisplayProperties
                        .Add(Strings.WebFeatureLayerProperties_UI_Locked,
                             IsLocked.ToString());

                    WebFeatureLayerConfigurationDisplayProperties
                        .Add(Strings.Common_QueryExpression,
                             DefinitionQuery);
                }
            }
        }

        private void ViewAttachments(object obj)
        {
            var featureSchema = obj as IFeatureSchema;

            FeatureLayerService?.ViewAttachment(Doc, featureSchema ?? FeatureLayer);
        }

        /// <summary>
        /// Wraps the single target schema in a list for the service.
        /// </summary>
        private void ZoomAll(object param)
        {
            var featureLayerSchema = param as IFeatureSchema;
            FeatureLayerService?.ZoomFeatureLayer(Doc,
                                                  new List<IFeatureSchema>
                                                  {
                                                      featureLayerSchema ?? FeatureLayer
                                                  });
        }

        /// <summary>
        /// Called after lock or editing changes; recomputing SetLayerSupport raises its own
        /// notification through Set when the value changes.
        /// </summary>
        internal void NotifyProperties()
        {
            Notify("IsLocked");
            Notify("IsCreateFeatureEnabled");
            Notify("SupportsSymbols");
            Notify("ServiceSupportsEditing");
            SetLayerSupport = UpdateSetLayerSupport();
        }
        #endregion

        #endregion

        #region Private fields
        /// <summary>
        /// These three backing fields belong to each instance of this view model; each assignment
        /// through a property replaces the dictionary that this panel reads.
        /// </summary>
        private ObservableDictionary<string, string> _branchVersionDisplayProperties =
            new ObservableDictionary<string, string>();
        private ObservableDictionary<string, string> _webFeatureLayerDisplayProperties =
            new ObservableDictionary<string, string>();
        private ObservableDictionary<string, string> _webFeatureLayerConfigurationDisplayProperties =
            new ObservableDictionary<string, string>();


        #endregion
    }
}
