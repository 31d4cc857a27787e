namespace IndoorsForAutoCAD.UI
{
    using IndoorsForAutoCAD.Common;
    using IndoorsForAutoCAD.Resources.Localization;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for UnitNames class.
    /// </summary>
    public class UnitNamesViewModel : NotifyPropertyChangedBase, IDataErrorInfo, IDisposable
    {
        /// <summary>
        /// The Feature Layer Editor View object
        /// </summary>
        private FeatureLayerEditorView _featureLayerEditView;

        /// <summary>
        /// Tab name for config layers
        /// </summary>
        private const string _tabName = "UnitNames";

        /// <summary>
        /// The document name for the unit name settings
        /// </summary>
        private string _documentName;

        /// <summary>
        /// The LayerType for the current selected unit name layer
        /// </summary>
        public GeometryType LayerType = GeometryType.Esri_Geometry_TextBox;

        /// <summary>
        /// Collection of Annotation feature layers
        /// </summary>
        private ObservableCollection<string> _annotationFeatureLayers;

        /// <summary>
        /// Selected unit name annotation feature layer.
        /// </summary>
        private string _selectedUnitNameLayer;

        /// <summary>
        /// Is Edit Unit Name Annotation Layer enabled
        /// </summary>
        private bool _isEditUnitNameAnnotationLayerEnabled = false;

        /// <summary>
        /// Variable for enabling or disabling the parse unit name text option.
        /// </summary>
        private bool _isParseUnitNameText;
        
        /// <summary>
        /// Sample Unit Name Text
        /// </summary>
        private string _sampleUnitNameText;

        /// <summary>
        /// Collection of Block References
        /// </summary>
        private ObservableCollection<string> _blockReferences;

        /// <summary>
        /// Selected unit name block reference attribute.
        /// </summary>
        private string _selectedBlockReference;

        /// <summary>
        /// Collection of Block Attributes
        /// </summary>
        private ObservableCollection<string> _blockAttributes;

        /// <summary>
        /// Selected unit name block reference attribute.
        /// </summary>
        private string _selectedBlockAttribute;

        /// <summary>
        /// Indicating that whether block attribute is enabled or not
        /// </summary>
        private bool _isBlockAttributeEnabled;

        /// <summary>
        /// Indicating that whether block reference combo box is enabled or not
        /// </summary>
        private bool _isBlockReferenceEnabled;

        /// <summary>
        /// Indicating whether there are annotation layers in the current document or not
        /// </summary>
        private bool _hasLayers;

        /// <summary>
        /// The unit name delimiter
        /// </summary>
        private string _unitNameDelimiterTextString = string.Empty;

        /// <summary>
        /// The unit name delimiter index
        /// </summary>
        private int _unitNameDelimiterIndex = 1;

        /// <summary>
        /// Has Error
        /// </summary>
        private bool HasError;

        /// <summary>
        /// Constructor for UnitNamesViewModel
        /// </summary>
        private UnitNamesViewModel()
        {
            
        }

        /// <summary>
        /// Constructor for UnitNamesViewModel
        /// </summary>
        /// <param name="config">LayerConfiguration</param>
        public UnitNamesViewModel(LayerConfiguration config)
        {
            // An empty first entry is added only when layers exist, so the user can clear the
            // choice. With no layers the list stays empty and HasLayers is false.
            var layers = ArcGISForAutoCADAPIFactory.Instance.GetAnnotationLayers();
            if (layers.Count > 0)
            {
                layers.Insert(0, string.Empty);
            }
            AnnotationFeatureLayers = new ObservableCollection<string>(layers);
            HasLayers = AnnotationFeatureLayers.Count() > 0;

            if (config != null)
            {
                if (!String.IsNullOrEmpty(config.UnitNameLayer))
                {
                    // The saved layer is restored only if it still exists, compared
                    // case-insensitively. Delimiter settings are still loaded even if it no longer
                    // exists.
                    if (AnnotationFeatureLayers.Any(lyr => config.UnitNameLayer.Equals(lyr, StringComparison.OrdinalIgnoreCase)))
                    {
                        SelectedUnitNameLayer = config.UnitNameLayer;
                        IsEditUnitNameAnnotationLayerEnabled = true;
                    }
                    LoadBlockReferences();                    
                    if (BlockReferences != null)
                    {
                        // A saved block that is no longer present falls back to the first entry,
                        // which is the empty "no block" choice.
                        if (BlockReferences.Contains(config.UnitNameBlockReference))
                        {
                            SelectedBlockReference = config.UnitNameBlockReference;
                            if (BlockAttributes != null && BlockAttributes.Contains(config.UnitNameBlockAttribute))
                            {
                                SelectedBlockAttribute = config.UnitNameBlockAttribute;
                            }
                        }
                        else if (BlockReferences.Count > 0)
                        {
                            SelectedBlockReference = BlockReferences[0];
                        }
                    }

                    UnitNameDelimiterTextString = config.UnitNameDelimiter;
                    UnitNameDelimiterIndex = config.UnitNameDelimiterIndex;
                }
            }

            // This is a static event, so this instance stays reachable through it until Dispose
            // detaches the handler.
            FeatureLayerEditorViewModel.OnDocumentFeatureLayerCollectionChanged += FeatureLayerEditorViewModel_OnDocumentFeatureLayerCollectionChanged;
            _documentName = Active.DocumentName;
        }

        /// <summary>
        /// Detaches from the static event when the dialog closes
        /// </summary>
        public void Dispose()
        {
            FeatureLayerEditorViewModel.OnDocumentFeatureLayerCollectionChanged -= FeatureLayerEditorViewModel_OnDocumentFeatureLayerCollectionChanged;
        }

        /// <summary>
        /// On Document Feature Layer collection changed
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">FeatureLayerEventArgs</param>
        private void FeatureLayerEditorViewModel_OnDocumentFeatureLayerCollectionChanged(object sender, FeatureLayerEventArgs e)
        {
            // Events raised for other open documents are ignored. The document name is captured
            // once in the constructor.
            if (_documentName == Active.DocumentName && !String.IsNullOrEmpty(e.FeatureLayerName))
            {
                // Only text-box and multipoint layers can hold unit names, so changes to other
                // layer kinds leave the list as it is.
                if (e.GeometryType == GeometryType.Esri_Geometry_TextBox || e.GeometryType == GeometryType.Esri_Geometry_Mutipoint)
                {
                    // The selection is read before the list is rebuilt, so a rename of the
                    // selected layer can still be matched against its old name.
                    var selectedUnitName = SelectedUnitNameLayer;
                    var layers = ArcGISForAutoCADAPIFactory.Instance.GetAnnotationLayers();
                    if (layers.Count > 0)
                    {
                        layers.Insert(0, string.Empty);
                    }
                    AnnotationFeatureLayers = new ObservableCollection<string>(layers);
                    
                    // A layer created or edited from this tab becomes the selection. A layer
                    // renamed from another tab follows the rename only if it was the selected one.
                    if (e.ParentTab == _tabName)
                    {
                        SelectedUnitNameLayer = e.FeatureLayerName;
                        LoadBlockReferences();
                    }
                    else if (!string.IsNullOrEmpty(e.OldFeatureLayerName) && selectedUnitName == e.OldFeatureLayerName)
                    {
                        SelectedUnitNameLayer = e.FeatureLayerName;
                        LoadBlockReferences();
                    }

                    HasLayers = AnnotationFeatureLayers.Count() > 0;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Annotation Feature Layers
        /// </summary>
        public ObservableCollection<string> AnnotationFeatureLayers
        {
            get => _annotationFeatureLayers;
            set => SetProperty(ref _annotationFeatureLayers, value);
        }

        /// <summary>
        /// Gets or sets the selected unit name layer
        /// </summary>
        public string SelectedUnitNameLayer
        {
            get => _selectedUnitNameLayer;
            set
            {
                // The edit and parse flags are updated before the change check. They are therefore
                // refreshed even when the same layer is assigned again.
                IsEditUnitNameAnnotationLayerEnabled = !String.IsNullOrEmpty(value);
                IsParseUnitNameText = !String.IsNullOrEmpty(value);
                // LayerType is refreshed only for a non-empty layer. With an empty one it keeps
                // its previous value.
                if (SetProperty(ref _selectedUnitNameLayer, value))
                {
                    if (!String.IsNullOrEmpty(value))
                    {
                        LayerType = ArcGISForAutoCADAPIFactory.Instance.GetGeometryType(value);
                    }
                    LoadBlockReferences();
                }
            }
        }

        /// <summary>
        /// Gets or sets the Is Edit unit name Annotation Layer Enabled
        /// </summary>
        public bool IsEditUnitNameAnnotationLayerEnabled
        {
            get => _isEditUnitNameAnnotationLayerEnabled;
            set => SetProperty(ref _isEditUnitNameAnnotationLayerEnabled, value);
        }

        /// <summary>
        /// Gets and sets whether the configuration should parse unit name text or not.
        /// </summary>
        public bool IsParseUnitNameText
        {
            get => _isParseUnitNameText;
            set
            {
                // Turning parsing off blanks the preview so that stale sample text is not shown.
                SetProperty(ref _isParseUnitNameText, value);
                if (!value)
                {
                    SampleUnitNameText = string.Empty;
                }
            }
        }

        /// <summary>
        /// The unit name delimiter
        /// </summary>
        public string UnitNameDelimiterTextString
        {
            get => _unitNameDelimiterTextString;
            set
            {
                // The preview is regenerated only when the value actually changes.
                if (SetProperty(ref _unitNameDelimiterTextString, value))
                {
                    ParseUnitNames();
                }
            }
        }

        /// <summary>
        /// The unit name delimiter index or position
        /// </summary>
        public int UnitNameDelimiterIndex
        {
            get => _unitNameDelimiterIndex;
            set
            {
                if (SetProperty(ref _unitNameDelimiterIndex, value))
                {
                    ParseUnitNames();
                }
            }
        }

        /// <summary>
        /// Gets or sets the Sample Unit Name Text
        /// </summary>
        public string SampleUnitNameText
        {
            get => _sampleUnitNameText;
            set => SetProperty(ref _sampleUnitNameText, value);
        }

        /// <summary>
        /// Gets or sets the Block Reference
        /// </summary>
        public ObservableCollection<string> BlockReferences
        {
            get => _blockReferences; 
            set => SetProperty(ref _blockReferences, value);
        }

        /// <summary>
        /// Gets or sets the selected Unit Name Block Reference
        /// </summary>
        public string SelectedBlockReference
        {
            get => _selectedBlockReference;
            set
            {
                if (SetProperty(ref _selectedBlockReference, value))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        if (BlockAttributes != null)
                        {
                            BlockAttributes.Clear();
                        }
                        SelectedBlockAttribute = string.Empty;
                        IsBlockAttributeEnabled = false;
                    }
                    else
                    {
                        // This runs only when a non-empty block was chosen, and
                        // LoadBlockReferences offers blocks only while a layer is selected, so
                        // SelectedUnitNameLayer is not empty here.
                        var blockAttributes = SelectedUnitNameLayer.GetBlockAttributes(this.LayerType, value);
                        BlockAttributes = new ObservableCollection<string>(blockAttributes);
                        // A previous attribute that the new block also has is kept; otherwise the
                        // first attribute is chosen.
                        if (BlockAttributes.Count > 0 && !BlockAttributes.Contains(SelectedBlockAttribute))
                        {
                            SelectedBlockAttribute = BlockAttributes[0];
                        }
                        IsBlockAttributeEnabled = BlockAttributes.Count > 0;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the Block Attribute
        /// </summary>
        public ObservableCollection<string> BlockAttributes
        {
            get => _blockAttributes;
            set => SetProperty(ref _blockAttributes, value);
        }

        /// <summary>
        /// Gets or sets the selected unit name block attribute
        /// </summary>
        public string SelectedBlockAttribute
        {
            get => _selectedBlockAttribute;
            set => SetProperty(ref _selectedBlockAttribute, value);
        }

        /// <summary>
        /// Gets or sets the Is Block Attribute Enabled
        /// </summary>
        public bool IsBlockAttributeEnabled
        {
            get => _isBlockAttributeEnabled;
            set => SetProperty(ref _isBlockAttributeEnabled, value);
        }

        /// <summary>
        /// Gets or sets the Is Block Reference Enabled
        /// </summary>
        public bool IsBlockReferenceEnabled
        {
            get => _isBlockReferenceEnabled;
            set => SetProperty(ref _isBlockReferenceEnabled, value);
        }

        /// <summary>
        /// Determines the layer is configured or not, based on values selected by the user
        /// </summary>
        /// <returns>True - any one control value is configured properly, False - none of the control values are configured properly</returns>
        public bool IsConfigured()
        {
            return (!String.IsNullOrEmpty(SelectedUnitNameLayer));
        }

        /// <summary>
        /// Validates the controls in the custom configuration tab.
        /// </summary>
        /// <returns>True if valid, false otherwise</returns>
        public bool ValidateControl()
        {
            // Errors block saving only when a unit name layer is selected; with none, the tab
            // counts as valid.
            if (!String.IsNullOrEmpty(SelectedUnitNameLayer) && HasError)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Load block reference, block attribute based on current unit name layer.
        /// </summary>
        private void LoadBlockReferences()
        {
            // Block references apply only to multipoint layers. For any other layer, or with no
            // layer selected, the lists are cleared in place rather than replaced.
            if (String.IsNullOrEmpty(SelectedUnitNameLayer) || ArcGISForAutoCADAPIFactory.Instance.GetGeometryType(SelectedUnitNameLayer) != GeometryType.Esri_Geometry_Mutipoint)
            {
                if (BlockReferences != null)
                {
                    BlockReferences.Clear();
                }

                if (BlockAttributes != null)
                {
                    BlockAttributes.Clear();
                }
                IsBlockReferenceEnabled = false;
            }
            else
            {
                // The leading empty entry lets the user choose no block; the set also drops
                // duplicate names. Block names therefore start at index 1, which is why a usable
                // list needs Count > 1.
                var blockReference = new HashSet<string>() { string.Empty };
                blockReference.UnionWith(SelectedUnitNameLayer.GetBlockReferences());

                // The current selection is read before BlockReferences is replaced so it can be
                // checked against the new list.
                var selectedBlockReference = SelectedBlockReference;
                BlockReferences = new ObservableCollection<string>(blockReference);
                // With nothing selected, the first real block (index 1, after the empty entry) is
                // picked by default.
                if (string.IsNullOrEmpty(SelectedBlockReference) && BlockReferences.Count > 1)
                {
                    SelectedBlockReference = BlockReferences[1];
                }
                else if (!BlockReferences.Contains(selectedBlockReference))
                {
                    SelectedBlockReference = string.Empty;
                }
                else if (!string.IsNullOrEmpty(selectedBlockReference) && BlockReferences.Contains(selectedBlockReference))
                {
                    // The attribute is captured before the reset below, because clearing the block
                    // reference also clears the attribute list and sets SelectedBlockAttribute to
                    // empty.
                    var selectedBlockAttribute = SelectedBlockAttribute;

                    // Setting the same value again would be a no-op in SetProperty, so the
                    // reference is cleared first and then reassigned. This forces the setter to
                    // reload the attributes for the new block list.
                    SelectedBlockReference = string.Empty;
                    SelectedBlockReference = selectedBlockReference;

                    // The earlier attribute is restored only if the reloaded list still contains
                    // it; otherwise the setter's default (the first attribute) stays.
                    if (BlockAttributes != null && (!string.IsNullOrEmpty(selectedBlockAttribute) && BlockAttributes.Contains(selectedBlockAttribute)))
                    {
                        SelectedBlockAttribute = selectedBlockAttribute;
                    }
                }
                // Only the empty entry means there are no blocks, so the combo box stays disabled.
                IsBlockReferenceEnabled = BlockReferences.Count > 1;
            }
        }

        /// <summary>
        /// Open unit name Annotation layer editor dialog box.
        /// </summary>
        public ICommand OnCreateNewUnitNameAnnotationLayer => new RelayCommand(param => CreateNewAnnotationLayer());

        /// <summary>
        /// Update the existing unit name Annotation Layer
        /// </summary>
        public ICommand OnEditUnitNameAnnotationLayer => new RelayCommand(param => EditUnitNameAnnotationLayer());

        /// <summary>
        /// Does the current document has annotation layers
        /// </summary>
        public bool HasLayers
        {
            get => _hasLayers;
            set => SetProperty(ref _hasLayers, value);
        }

        /// <summary>
        /// Opens the FeatureLayerEditorView in "create" mode for creating a new layer.
        /// </summary>
        private void CreateNewAnnotationLayer()
        {
            // A new layer is always created as a text-box layer. The tab name is passed so the
            // change event can select the new layer on this tab.
            FeatureLayerEditorViewModel vm = new FeatureLayerEditorViewModel(Resources.Localization.Strings.AnnotationFeatureLayerEditor_Description, "Indoors_Unit_Names", new List<string>(), GeometryType.Esri_Geometry_TextBox, true, _tabName);
            _featureLayerEditView = new FeatureLayerEditorView(vm);

            vm.OnRequestClose += (s, e) => _featureLayerEditView.Close();

            _featureLayerEditView.ShowModalWindow();
        }

        /// <summary>
        /// Opens the FeatureLayerEditorView in "edit" mode to edit the selected unit name layer.
        /// </summary>
        private void EditUnitNameAnnotationLayer()
        {
            CompositeCondition expression = ArcGISForAutoCADAPIFactory.Instance.GetFilterExpression(SelectedUnitNameLayer);

            // Custom feature layers cannot be edited here; the user is told to edit them elsewhere
            // and no editor opens.
            if (expression.IsCustomFeatureLayer())
            {
                MessageBox.Show(Strings.ConfigureLayers_UseAFAToEdit, Strings.EditLayers_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            List<string> selectedLayers = expression.GetLayerFilter();
            FeatureLayerEditorViewModel vm = new FeatureLayerEditorViewModel(Resources.Localization.Strings.AnnotationFeatureLayerEditor_Description, SelectedUnitNameLayer, selectedLayers, ArcGISForAutoCADAPIFactory.Instance.GetGeometryType(SelectedUnitNameLayer), false, _tabName);
            _featureLayerEditView = new FeatureLayerEditorView(vm);

            vm.OnRequestClose += (s, e) => _featureLayerEditView.Close();

            _featureLayerEditView.ShowModalWindow();
        }

        /// <summary>
        /// Parse unit names
        /// </summary>
        public void ParseUnitNames()
        {
            // The checks run in a set order. A missing delimiter shows a prompt, and a position
            // outside 1 to 100 shows "no match". Both are shown even when parsing is off.
            if (string.IsNullOrEmpty(UnitNameDelimiterTextString))
            {
                SampleUnitNameText = Strings.Config_EnterDelimiter;
                return;
            }
            else if (UnitNameDelimiterIndex < 1 || UnitNameDelimiterIndex > 100)
            {
                SampleUnitNameText = Strings.ConfigureLayers_NoMatch;
                return;
            }

            // When parsing is off, the preview is left as set by IsParseUnitNameText, which clears
            // it.
            if (IsParseUnitNameText == false)
            {
                return;
            }

            SampleUnitNameText = SelectedUnitNameLayer.GetParsedUnitNameText(LayerType, SelectedBlockReference, SelectedBlockAttribute, IsParseUnitNameText, UnitNameDelimiterTextString, UnitNameDelimiterIndex);
        }

        /// <summary>
        /// Updates the unit name configuration.
        /// </summary>
        /// <param name="configuration">LayerConfiguration</param>
        public void UpdateConfiguration(ref LayerConfiguration configuration)
        {
            configuration.UnitNameLayer = SelectedUnitNameLayer;
            configuration.UnitNameBlockReference = SelectedBlockReference;
            configuration.UnitNameBlockAttribute = SelectedBlockAttribute;
            // With parsing off, the delimiter is saved as empty and the position as 1. A position
            // of 0 or less is saved as 1. For example, -3 is stored as 1.
            configuration.UnitNameDelimiter = IsParseUnitNameText ? UnitNameDelimiterTextString : string.Empty;
            configuration.UnitNameDelimiterIndex = IsParseUnitNameText  ? (UnitNameDelimiterIndex > 0 ? UnitNameDelimiterIndex : 1) : 1;
        }

        /// <summary>
        /// Gets an error message indicating what is wrong with this object.
        /// </summary>
        /// <returns>
        /// Null for this one always.
        /// </returns>
        public string Error => null;

        /// <summary>
        /// Validate all related controls
        /// </summary>
        /// <param name="columnName">Identifies the specific control or object we are validating.</param>
        /// <returns>Error for control</returns>
        public string this[string columnName]
        {
            get
            {
                var error = string.Empty;
                // HasError reflects every validated property, whichever one is being validated now.
                HasError = (!string.IsNullOrEmpty(UnitNameDelimiterTextString) && UnitNameDelimiterTextString.Length > 100) || UnitNameDelimiterIndex < 1 || UnitNameDelimiterIndex > 100;

                if (columnName == nameof(UnitNameDelimiterTextString))
                {
                    // The delimiter may be empty; only lengths over 100 characters are rejected.
                    if (!string.IsNullOrEmpty(UnitNameDelimiterTextString) && UnitNameDelimiterTextString.Length > 100)
                    {
                        error = Strings.ConfigLayer_InvalidDelimiter;
                        HasError = true;
                    }
                }
                else if (columnName == nameof(UnitNameDelimiterIndex))
                {
                    // The 1 to 100 range matches the one ParseUnitNames uses to decide whether to
                    // show "no match".
                    if (UnitNameDelimiterIndex < 1 || UnitNameDelimiterIndex > 100)
                    {
                        error = Strings.ConfigLayers_DelimiterIndexError;
                        HasError = true;
                    }
                }

                return error;
            }
        }
    }
}
