/*
 * Backs a dialog that creates or edits a document feature layer: the user picks a name and the CAD
 * layers the feature layer filters on, for a given geometry type. The constructor builds the layer
 * checklist and loads the existing feature layer names, and the name setter cleans and validates
 * the name on each change. Apply runs SaveLayer, which validates again and calls the ArcGIS for
 * AutoCAD API to add, rename or refilter the layer. It then raises the static
 * OnDocumentFeatureLayerCollectionChanged event for every listening view model, and raises
 * OnRequestClose so the owner can close the window.
 */
namespace IndoorsForAutoCAD.UI
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Windows.Input;
  using Common;
  using Resources.Localization;

  public delegate void FeatureLayerUpdatedEventHandler(object sender, FeatureLayerEventArgs e);

  public class FeatureLayerEditorViewModel : NotifyPropertyChangedBase
  {
    /// <summary>
    /// Static, so it reaches subscribers of every instance and holds them until they unsubscribe;
    /// it is raised once per successful save.
    /// </summary>
    public static event FeatureLayerUpdatedEventHandler OnDocumentFeatureLayerCollectionChanged;
    public event EventHandler OnRequestClose;
    /// <summary>
    /// Empty for a new layer; otherwise the name the layer had when the editor opened, used to skip
    /// the self-match in the duplicate check and to detect a rename.
    /// </summary>
    private readonly string _originalLayerName;
    /// <summary>
    /// This is the same list object the caller passed in, so it also gets the constructor's sort
    /// and pruning; SaveLayer compares the final selection against it.
    /// </summary>
    private readonly List<string> _originalFilter;
    private readonly List<string> _documentFeatureLayers;
    private readonly string _parentTabName;

    private GeometryType _GeometryType;
    public GeometryType GeometryType
    {
      get => _GeometryType;
      set => SetProperty(ref _GeometryType, value, nameof(GeometryType));
    }

    private bool _isNew = true;
    public bool IsNew
    {
      get => _isNew;
      private set => SetProperty(ref _isNew, value, nameof(IsNew));
    }

    private bool _isUnitNameOptionVisible;
    public bool IsUnitNameOptionVisible
    {
      get => _isUnitNameOptionVisible;
      set => SetProperty(ref _isUnitNameOptionVisible, value, nameof(IsUnitNameOptionVisible));
    }

    private ObservableCollection<LayerItem> _layers;
    public ObservableCollection<LayerItem> Layers
    {
      get => _layers;
      set => SetProperty(ref _layers, value, nameof(Layers));
    }

    private string _featureLayerName;
    public string FeatureLayerName
    {
      get => _featureLayerName;
      set
      {
        // SetProperty returns false when the value is unchanged, which skips cleaning and
        // validation.
        if (!SetProperty(ref _featureLayerName, value, nameof(FeatureLayerName)))
          return;

        // Replace invalid characters
        var validValue = Literals.InvalidCharacters.Aggregate(_featureLayerName, (current, invalidCharacter) => current.Replace(invalidCharacter, '_'));

        // Each character listed in Literals.InvalidCharacters becomes '_', so a name with one such
        // character between "A" and "B" is stored as "A_B".
        if (!_featureLayerName.Equals(validValue))
          _featureLayerName = validValue;

        // Runs on every accepted change, so IsNameValid and NameErrorMessage follow the typing.
        ValidateFeatureLayerName();
      }
    }

    private bool _isNameValid = true;
    public bool IsNameValid
    {
      get => _isNameValid;
      set => SetProperty(ref _isNameValid, value, nameof(IsNameValid));
    }

    private bool _isLayerViewValid = true;
    public bool IsLayerViewValid
    {
      get => _isLayerViewValid;
      set => SetProperty(ref _isLayerViewValid, value, nameof(IsLayerViewValid));
    }

    private string _nameErrorMessage;
    public string NameErrorMessage
    {
      get => _nameErrorMessage;
      set => SetProperty(ref _nameErrorMessage, value, nameof(NameErrorMessage));
    }

    private string _titleSelect;
    public string TitleSelect
    {
      get => _titleSelect;
      set => SetProperty(ref _titleSelect, value, nameof(TitleSelect));
    }

    public ICommand OnApply
    {
      get
      {
        // A new RelayCommand is built on each read; it only calls SaveLayer.
        return new RelayCommand(_ =>
        {
          SaveLayer();
        }, null);
      }
    }

    private ICommand _showHelpCommand;

    /// <summary>
    /// Created on first read and then reused from _showHelpCommand.
    /// </summary>
    public ICommand ShowHelpCommand => _showHelpCommand ?? (_showHelpCommand = new RelayCommand((param) =>
    {
      ExecuteHelpCommand();
    }, null));

    private FeatureLayerEditorViewModel() { }

    public FeatureLayerEditorViewModel(string title, string featureLayerName, List<string> layerFilter,
      GeometryType geometryType, bool isNew, string parentTabName)
    {
      {
        // Set before FeatureLayerName below, because the name setter validates against it.
        _originalLayerName = isNew ? string.Empty : featureLayerName;
        _originalFilter = layerFilter;

        var allCadLayers = LayerUtils.GetAllLayerNames();

        // Sort and RemoveAll change the caller's list in place; layers missing from the drawing's
        // layer names are dropped.
        layerFilter.Sort();
        //Remove filter layers not in the document
        layerFilter.RemoveAll((lyr) => !allCadLayers.Contains(lyr));

        Layers = new ObservableCollection<LayerItem>();

        // Selected filter layers come first, in alphabetical order, then each remaining drawing
        // layer unselected, in the order GetAllLayerNames returns them.
        foreach (var layer in layerFilter)
        {
          Layers.Add(new LayerItem { LayerName = layer, IsSelected = true });
        }

        foreach (var cadLayer in allCadLayers)
        {
          if (!layerFilter.Contains(cadLayer))
            Layers.Add(new LayerItem { LayerName = cadLayer, IsSelected = false });
        }
      }

      //Hook up properties
      TitleSelect = title;
      // Must be loaded before FeatureLayerName is set, since the setter calls
      // ValidateFeatureLayerName, which loops over this list.
      _documentFeatureLayers = ArcGISForAutoCADAPIFactory.Instance.GetDocumentFeatureLayerNames();
      FeatureLayerName = featureLayerName;
      GeometryType = geometryType;


      // The unit name option shows only for polygon and point layers, so it stays hidden for
      // polyline layers.
      IsUnitNameOptionVisible = GeometryType == GeometryType.Polygon || GeometryType == GeometryType.Point;

      IsNew = isNew;
      _parentTabName = parentTabName;
    }

    public void CADLayersChanged()
    {
      // Ends true exactly when at least one layer is selected.
      IsLayerViewValid = false;

      foreach (var layer in Layers)
      {
        if (layer.IsSelected)
        {
          IsLayerViewValid = true;
          break;
        }
      }
    }

    private void SaveLayer()
    {
      if (!ValidateFeatureLayerName())
        return;

      //Ensure At least 1 layer is used
      if (!Layers.Any(lyr => lyr.IsSelected))
      {
        IsLayerViewValid = false;
        return;
      }

      // For a new layer, the name returned by AddNewDocumentFeatureLayer replaces the typed one in
      // the event; for an edit, the typed name is sent.
      string returnValue = FeatureLayerName;
      if (IsNew)
      {
        returnValue = ArcGISForAutoCADAPIFactory.Instance.AddNewDocumentFeatureLayer(FeatureLayerName, GeometryType, Layers.GetSelectedLayers());
      }
      else
      {
        if (_originalLayerName != FeatureLayerName)
        {
          // The rename runs before SetFilterExpression, which addresses the layer by its new name.
          ArcGISForAutoCADAPIFactory.Instance.RenameDocumentFeatureLayer(_originalLayerName, FeatureLayerName);
        }

        //Check if the filters layer have been updated
        var originalSet = new HashSet<string>(_originalFilter);
        // Sets ignore order and duplicates, so the filter is rewritten only when the chosen layers
        // differ; {A,B} against {B,A} counts as unchanged.
        var newSet = new HashSet<string>(Layers.GetSelectedLayers());

        if (!originalSet.SetEquals(newSet))
        {
          ArcGISForAutoCADAPIFactory.Instance.SetFilterExpression(FeatureLayerName, new List<string>(newSet));
        }
      }

      // Reports the resulting name, the original name (empty for new layers), the tab that opened
      // the editor, and the geometry type.
      OnDocumentFeatureLayerCollectionChanged?.Invoke(this, new FeatureLayerEventArgs(returnValue, _originalLayerName, _parentTabName, _isNew, GeometryType));

      OnRequestClose(this, null);
    }

    private static void ExecuteHelpCommand()
    {
      // Opens a help page, whose address Active.BuildWebHelpURL builds, through
      // SystemProcess.Start.
      SystemProcess.Start(Active.BuildWebHelpURL("https://help.example/IFA-configure-validation"));
    }

    internal bool ValidateFeatureLayerName()
    {
      // Null, empty or whitespace-only names are rejected first.
      if (string.IsNullOrWhiteSpace(FeatureLayerName))
      {
        IsNameValid = false;
        NameErrorMessage = Strings.Error_NameCannotBeEmpty;
        return false;
      }

      // The match against the original name is exact and case-sensitive, so an unchanged name in
      // edit mode skips the duplicate scan; the scan itself ignores case, so "Units" clashes with
      // an existing "UNITS".
      if (!string.Equals(FeatureLayerName, _originalLayerName))
      {
        // Check all current names to ensure no duplicates and we are still valid
        foreach (var curName in _documentFeatureLayers)
        {
          if (string.Equals(FeatureLayerName, curName, StringComparison.OrdinalIgnoreCase))
          {
            IsNameValid = false;
            NameErrorMessage = Strings.Error_NonUniqueLayerName;
            return false;
          }
        }
      }

      // Clearing the message also removes any earlier error text.
      IsNameValid = true;
      NameErrorMessage = string.Empty;
      return true;
    }
  }
}
