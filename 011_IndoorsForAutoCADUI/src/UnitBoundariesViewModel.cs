/*
 * Backs the unit boundaries settings tab, where the user chooses the polyline feature layer that
 * holds unit boundaries and sets a minimum unit width, a minimum unit area and a gap tolerance.
 * The constructor loads the polyline feature layers and default values scaled to the drawing
 * units, then lets a saved LayerConfiguration override them. Creating or editing a layer opens a
 * modal window for a FeatureLayerEditorViewModel, and the static save event it raises drives the
 * refresh of the layer list and selection here. Checks go through the IDataErrorInfo indexer, and
 * UpdateConfiguration copies the values back. Dispose must run to detach the static handler.
 */
namespace IndoorsForAutoCAD.UI
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.ComponentModel;
  using System.Linq;
  using System.Windows;
  using System.Windows.Input;
  using Common;
  using Resources.Localization;


  public class UnitBoundariesViewModel : NotifyPropertyChangedBase, IDataErrorInfo, IDisposable
  {
    /// <summary>
    /// Passed to each editor as its parent tab name, so the save handler can tell that an event
    /// came from this tab.
    /// </summary>
    private const string _tabName = "UnitBoundaries";
    /// <summary>
    /// Name of the drawing that was active at construction; events are ignored while another
    /// drawing is active.
    /// </summary>
    private string _documentName;
    private ObservableCollection<string> _polylineFeatureLayers;

    private string _selectedUnitBoundaryLayer;

    public string SelectedUnitBoundaryLayer
    {
      get => _selectedUnitBoundaryLayer;

      set
      {
        // Any non-empty selection enables editing, and clearing it disables editing.
        IsEditLayerEnabled = !string.IsNullOrEmpty(value);
        SetProperty(ref _selectedUnitBoundaryLayer, value, nameof(SelectedUnitBoundaryLayer));
      }
    }

    private bool _isEditLayerEnabled;

    public bool IsEditLayerEnabled
    {
      get => _isEditLayerEnabled;
      set => SetProperty(ref _isEditLayerEnabled, value, nameof(IsEditLayerEnabled));
    }

    private bool _hasLayers;

    public bool HasLayers
    {
      get => _hasLayers;
      set => SetProperty(ref _hasLayers, value, nameof(HasLayers));
    }

    private double _minimumUnitWidth;

    public double MinimumUnitWidth
    {
      get => _minimumUnitWidth;
      set => SetProperty(ref _minimumUnitWidth, value, nameof(MinimumUnitWidth));
    }

    private double _minimumUnitArea;

    public double MinimumUnitArea
    {
      get => _minimumUnitArea;
      set => SetProperty(ref _minimumUnitArea, value, nameof(MinimumUnitArea));
    }


    private double _unitBoundaryGapTolerance;

    public double UnitBoundaryGapTolerance
    {
      get => _unitBoundaryGapTolerance;
      set => SetProperty(ref _unitBoundaryGapTolerance, value, nameof(UnitBoundaryGapTolerance));
    }

    /// <summary>
    /// Set once in the constructor from Active.InsUnitsString.
    /// </summary>
    public string DrawingUnits { get; set; }

    public ObservableCollection<string> PolylineFeatureLayers
    {
      get => _polylineFeatureLayers;

      set
      {
        SetProperty(ref _polylineFeatureLayers, value, nameof(PolylineFeatureLayers));
      }
    }

    public ICommand OnCreateNewUnitsLayer
    {
      get { return new RelayCommand(_ => { CreateNewUnitsLayer(); }, null); }
    }

    public ICommand OnEditUnitsLayer
    {
      get { return new RelayCommand(_ => { EditUnitsLayer(); }, null); }
    }

    private UnitBoundariesViewModel() { }

    public UnitBoundariesViewModel(LayerConfiguration config)
    {
      // HasLayers is computed here and again after each handled save event.
      PolylineFeatureLayers = new ObservableCollection<string>(ArcGISForAutoCADAPIFactory.Instance.GetPolylineDocumentFeatureLayers());
      HasLayers = PolylineFeatureLayers.Count > 0;

      var drawingUnitScale = Active.UnitScaleFactor;

      // Width and tolerance are lengths and scale once, while area scales by the square. With a
      // factor of 10, a default of 2 becomes 20 for width but 200 for area.
      MinimumUnitWidth = LayerConfiguration.DefaultMinimumUnitWidth * drawingUnitScale;
      MinimumUnitArea = LayerConfiguration.DefaultMinimumUnitArea * drawingUnitScale * drawingUnitScale;
      UnitBoundaryGapTolerance = LayerConfiguration.DefaultBoundaryGapTolerance * drawingUnitScale;

      // Stored on Active, rounded to four decimals; the indexer reads it as the upper limit for
      // the gap tolerance.
      Active.MaxUnitBoundaryGapTolerance = Math.Round(LayerConfiguration.MaxBoundaryGapTolerance * drawingUnitScale, 4);
      DrawingUnits = Active.InsUnitsString;

      IsEditLayerEnabled = false;

      // The saved values replace the defaults whenever the configuration names a layer, even when
      // that layer is no longer in the drawing. The selection is restored only if a polyline layer
      // with that name, ignoring case, still exists.
      if (config != null && !string.IsNullOrEmpty(config.UnitBoundaryLayer))
      {
        // Validate Drawing still has feature layer
        if (PolylineFeatureLayers.Any(lyr => config.UnitBoundaryLayer.Equals(lyr, StringComparison.OrdinalIgnoreCase)))
        {
          SelectedUnitBoundaryLayer = config.UnitBoundaryLayer;
          IsEditLayerEnabled = true;
        }

        MinimumUnitWidth = config.MinimumUnitWidth;
        MinimumUnitArea = config.MinimumUnitArea;
        UnitBoundaryGapTolerance = config.UnitBoundaryGapTolerance;
      }

      // Subscribing to the static event keeps this instance reachable from it until Dispose
      // detaches the handler.
      FeatureLayerEditorViewModel.OnDocumentFeatureLayerCollectionChanged += FeatureLayerEditorViewModel_OnDocumentFeatureLayerCollectionChanged;

      _documentName = Active.DocumentName;
    }

    public void Dispose()
    {
      FeatureLayerEditorViewModel.OnDocumentFeatureLayerCollectionChanged -= FeatureLayerEditorViewModel_OnDocumentFeatureLayerCollectionChanged;
    }

    private void FeatureLayerEditorViewModel_OnDocumentFeatureLayerCollectionChanged(object sender, FeatureLayerEventArgs e)
    {
      // Validate event is for our document and not from an expoler window
      if (_documentName == Active.DocumentName &&
        !string.IsNullOrEmpty(e.FeatureLayerName) && e.GeometryType == GeometryType.Polyline)
      {
        // Save selected layer
        var curSelectedLayer = SelectedUnitBoundaryLayer;

        // Builds a new collection rather than editing the old one, so bindings receive it through
        // the property change; the earlier selection was copied first for the rename test below.
        PolylineFeatureLayers = new ObservableCollection<string>(ArcGISForAutoCADAPIFactory.Instance.GetPolylineDocumentFeatureLayers());

        // Was it added by this control?
        if (e.ParentTab == _tabName)
        {
          // A layer created or edited from this tab becomes the selection.
          SelectedUnitBoundaryLayer = e.FeatureLayerName;
        }
        else if (!string.IsNullOrEmpty(e.OldFeatureLayerName) &&
          curSelectedLayer == e.OldFeatureLayerName)
        {
          // Name has changed validate it still exists otherwise reset
          SelectedUnitBoundaryLayer = e.FeatureLayerName;
        }

        // Checked again because a save may add the first polyline layer.
        HasLayers = PolylineFeatureLayers.Count() > 0;
      }
    }

    /// <summary>
    /// Lazy creation of the FeatureLayerEditor to prevent creation before AutoCAD Window is Visible
    /// </summary>
    private FeatureLayerEditorView _featureLayerEditView;

    /// <summary>
    /// Opens the editor in create mode with a default name, no filter layers and polyline geometry;
    /// on save, the event handler selects the new layer because the parent tab matches.
    /// </summary>
    private void CreateNewUnitsLayer()
    {
      var layerEditor = new FeatureLayerEditorViewModel(Strings.BoundaryFeatureLayerEditor_Description,
                                               "Indoors_Unit_Boundaries",
                                                new List<string>(),
                                               GeometryType.Polyline,
                                               true,
                                               _tabName);

      _featureLayerEditView = new FeatureLayerEditorView(layerEditor);

      // The editor raises OnRequestClose only at the end of a successful save, which closes the
      // window held in _featureLayerEditView.
      layerEditor.OnRequestClose += delegate (object s, EventArgs e)
      {
        _featureLayerEditView.Close();
      };

      _featureLayerEditView.ShowModalWindow();
    }

    private void EditUnitsLayer()
    {
      var filter = ArcGISForAutoCADAPIFactory.Instance.GetFilterExpression(SelectedUnitBoundaryLayer);

      // For a layer with a custom filter, a message is shown and no editor opens.
      if (filter.IsCustomFeatureLayer())
      {
        MessageBox.Show(Strings.ConfigureLayers_UseAFAToEdit, Strings.EditLayers_Title, MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }

      // The layer list from the filter seeds the editor's checklist, and the editor sorts and
      // prunes this list in place.
      var layerFilters = filter.GetLayerFilter();

      var layerEditor = new FeatureLayerEditorViewModel(Strings.BoundaryFeatureLayerEditor_Description,
                                                        SelectedUnitBoundaryLayer, layerFilters,
                                                        GeometryType.Polyline, false,
                                                        _tabName);
      _featureLayerEditView = new FeatureLayerEditorView(layerEditor);

      layerEditor.OnRequestClose += delegate (object s, EventArgs e)
      {
        _featureLayerEditView.Close();
      };

      _featureLayerEditView.ShowModalWindow();
    }

    /// <summary>
    /// True once any layer name is selected; the numeric values are not checked here.
    /// </summary>
    public bool IsConfigured()
    {
      return !string.IsNullOrEmpty(SelectedUnitBoundaryLayer);
    }

    public bool ValidateControl()
    {
      // A missing layer is the only case that shows a message box; field errors just return false.
      if (string.IsNullOrEmpty(SelectedUnitBoundaryLayer))
      {
        MessageBox.Show(Strings.UnitBoundaries_Required_Text, string.Format(Strings.UnitBoundaries_Required_Title, Strings.ApplicationName), MessageBoxButton.OK, MessageBoxImage.Error);
        return false;
      }

      // HasError reflects only the last field the binding validated, as each indexer call resets
      // it first, so every field is checked here through the indexer.
      if (!string.IsNullOrEmpty(this[nameof(UnitBoundaryGapTolerance)]) ||
          !string.IsNullOrEmpty(this[nameof(MinimumUnitArea)]) ||
          !string.IsNullOrEmpty(this[nameof(MinimumUnitWidth)]))
        return false;

      return true;
    }

    public void UpdateConfiguration(ref LayerConfiguration configuration)
    {
      configuration.UnitBoundaryLayer = SelectedUnitBoundaryLayer;
      configuration.MinimumUnitWidth = MinimumUnitWidth;
      configuration.MinimumUnitArea = MinimumUnitArea;
      configuration.UnitBoundaryGapTolerance = UnitBoundaryGapTolerance;
      // Units come from Active.InsUnits at save time, not from DrawingUnits.
      configuration.Units = Active.InsUnits;
    }

    bool HasError;

    /// <summary>
    /// There is no object-level error; all messages come from the per-field indexer.
    /// </summary>
    public string Error { get { return null; } }
    public string this[string columnName]
    {
      get
      {
        string errorMsg = String.Empty;
        HasError = false;

        if (columnName == nameof(UnitBoundaryGapTolerance))
        {
          // The valid range runs from 0 to MaxUnitBoundaryGapTolerance inclusive: with a maximum
          // of 0.5, a value of 0.5 passes and 0.6 fails.
          if ((UnitBoundaryGapTolerance < 0) || (UnitBoundaryGapTolerance > Active.MaxUnitBoundaryGapTolerance))
          {
            errorMsg = string.Format(Strings.ConfigureLayers_BoundaryGapToleranceErrorText, Active.MaxUnitBoundaryGapTolerance.ToString());
            HasError = true;
            return errorMsg;
          }
        }

        // Area and width reject only negatives, so zero passes; any other property name returns an
        // empty string.
        if (columnName == nameof(MinimumUnitArea) && MinimumUnitArea < 0)
        {
          errorMsg = Strings.Invalid_Area;
          HasError = true;
        }
        else if (columnName == nameof(MinimumUnitWidth) && MinimumUnitWidth < 0)
        {
          errorMsg = Strings.Invalid_Width;
          HasError = true;
        }

        return errorMsg;
      }
    }

  }
}
