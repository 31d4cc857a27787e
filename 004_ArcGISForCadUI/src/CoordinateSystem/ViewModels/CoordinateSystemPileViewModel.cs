/*
 * Lists coordinate systems in a filterable, favorites-first view and returns the chosen one's WKT,
 * WKID and bounding box to the caller. The view holds at most one named predicate per filter kind
 * (search, category, type, region, units), and an item shows only if every predicate passes. Each
 * filter property setter adds or removes its predicate, refreshes the view and updates the count
 * of visible items. Picking an item and saving, importing a .prj file, or importing by the stored
 * EPSG code each fill the result properties, set CloseTrigger and run the close action.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.UI.Common;
using ArcGISForCad.UI.Util;
using Command = ArcGISForCad.UI.Common.Command;
using Microsoft.Win32;
using System.Windows.Input;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForCad.UI.CoordinateSystem.ViewModels
{
  internal class CoordinateSystemPileViewModel : ViewModel
  {
    private const string CoordinateSystemFilterProjected = "Projected";
    private RelayCommand _cancelCommand;
    private string _categoryFilter;
    private readonly ICommand _closeAction;
    private bool _closeTrigger;
    private string _coordinateSystemTypeFilter;
    /// <summary>
    /// Keyed by filter kind, so setting a filter again replaces its old predicate instead of
    /// stacking a second one.
    /// </summary>
    private readonly Dictionary<string, Predicate<CoordinateSystemViewModel>> _filters = new Dictionary<string, Predicate<CoordinateSystemViewModel>>();
    /// <summary>
    /// Defaults to -1 and is only read by ImportGeodataCS, where it must pass IsValidWktId.
    /// </summary>
    private int _geodataEpsgCode;
    private string _regionFilter;
    private RelayCommand _saveCommand;
    private string _searchFilter;
    private ICommand _showHelpCommand;
    private bool _showMore;
    private string _unitsFilter;

    public CoordinateSystemPileViewModel(Action closeAction, int epsgCode = -1, CoordinateSystemRepository repository = null)
    {
      _geodataEpsgCode = epsgCode;
      _closeAction = new RelayCommand(param => closeAction(), null);

      ResultantWkt = "";
      ResultantBoundingBox = BoundingBox.DefaultBoundingBox;
      if (repository == null)
        repository = JsonCoordinateSystemRepository.Repository;
      // Every repository entry is wrapped once, and the view below filters and sorts these
      // wrappers without changing the collection.
      var cs = new ObservableCollection<CoordinateSystemViewModel>(repository.CoordinateSystems.Select(x => new CoordinateSystemViewModel(x)));
      CoordinateSystemsPile = CollectionViewSource.GetDefaultView(cs);
      // The filter delegate is attached before the filter properties are set below, so those
      // setters take effect at once.
      CoordinateSystemsPile.Filter = FilterCoordinateSystems;

      MarkFavorites();
      // With live sorting, toggling IsFavorite on an item re-sorts it without a manual refresh.
      ActiveLiveSorting(CoordinateSystemsPile, new List<string> { "IsFavorite"});

      // The "All" value makes these setters remove their filter, so only the type filter below
      // starts out active.
      UnitsFilter = Strings.CoordinateSystem_Filter_All;
      CategoryFilter = Strings.CoordinateSystem_Filter_All;
      CoordinateSystemTypeFilter = CoordinateSystemFilterProjected;

      ClearSearchStringCommand = new Command(ClearSearchString);
      ImportCSFileCommand = new Command(ImportCSFile);
      ImportGeodataCSCommand = new Command(ImportGeodataCS);
      ShowMore = false;
    }

    /// <summary>
    /// Reads the unfiltered source collection, so every type appears whatever filters are set, most
    /// common type first.
    /// </summary>
    public IEnumerable<string> AllCoordinateSystemTypes => CoordinateSystemsPile.SourceCollection
      .Cast<CoordinateSystemViewModel>().GroupBy(item => item.CoordinateSystemType).OrderByDescending(g => g.Count())
      .Select(g => g.Key);

    public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(param => Cancel(), null));

    public string CategoryFilter
    {
      get => _categoryFilter;
      set
      {
        if (_categoryFilter == value)
          return;
        _categoryFilter = value;
        FilterCategory(value);
        NotifyPropertyChanged("CategoryFilter");
      }
    }

    public Command ClearSearchStringCommand { get; }

    public override bool CloseTrigger
    {
      get => _closeTrigger;
      set
      {
        _closeTrigger = value;
        NotifyPropertyChanged("CloseTrigger");
      }
    }

    public ICollectionView CoordinateSystemsPile { get; set; }

    public string CoordinateSystemTypeFilter
    {
      get => _coordinateSystemTypeFilter;
      set
      {
        if (_coordinateSystemTypeFilter == value)
          return;
        _coordinateSystemTypeFilter = value;
        FilterCoordinateSystemType(value);
        NotifyPropertyChanged("CoordinateSystemTypeFilter");
      }
    }

    /// <summary>
    /// These lists read the filtered view, so they only offer values still visible, ordered by how
    /// many items share each value. For example, 3 visible "Meter" items and 1 "Foot" item give
    /// Meter, then Foot.
    /// </summary>
    public IEnumerable<string> DistinctCategory => CoordinateSystemsPile.Cast<CoordinateSystemViewModel>()
      .GroupBy(item => item.Category).OrderByDescending(g => g.Count()).Select(g => g.Key);

    public IEnumerable<string> DistinctCoordinateSystemTypes =>
      CoordinateSystemsPile.Cast<CoordinateSystemViewModel>().GroupBy(item => item.CoordinateSystemType)
        .OrderByDescending(g => g.Count()).Select(g => g.Key);

    public IEnumerable<string> DistinctRegion => CoordinateSystemsPile.Cast<CoordinateSystemViewModel>()
      .GroupBy(item => item.Region).OrderByDescending(g => g.Count()).Select(g => g.Key);

    public IEnumerable<string> DistinctUnits => CoordinateSystemsPile.Cast<CoordinateSystemViewModel>()
      .GroupBy(item => item.Units).OrderByDescending(g => g.Count()).Select(g => g.Key);

    /// <summary>
    /// Enumerates the view, so the count is taken after all active filters are applied.
    /// </summary>
    public int FilteredItemCount => CoordinateSystemsPile.Cast<object>().Count();

    public Command ImportCSFileCommand { get; }

    public Command ImportGeodataCSCommand { get; }

    public string RegionFilter
    {
      get => _regionFilter;
      set
      {
        if (_regionFilter == value)
          return;
        _regionFilter = value;
        FilterRegion(value);
        NotifyPropertyChanged("RegionFilter");
      }
    }

    public BoundingBox ResultantBoundingBox { get; protected set; }

    public int ResultantWkId { get; protected set; }

    public string ResultantWkt { get; protected set; }

    public ICommand SaveCommand =>
      _saveCommand ?? (_saveCommand = new RelayCommand(param => Save(), param => CanSave));

    public string SearchFilter
    {
      get => _searchFilter;
      set
      {
        // Set returns false when the value is unchanged, which skips filtering again.
        if (!Set(nameof(SearchFilter), ref _searchFilter, value))
          return;
        FilterBySearch(_searchFilter);
      }
    }

    public CoordinateSystemViewModel SelectedCoordinateSystem { get; set; }

    public ICommand ShowHelpCommand =>
      _showHelpCommand ?? (_showHelpCommand = new RelayCommand(param => ExecuteHelpCommand(), null));

    public bool ShowMore
    {
      get => _showMore;
      set => Set(nameof(ShowMore), ref _showMore, value);
    }

    public string UnitsFilter
    {
      get => _unitsFilter;
      set
      {
        if (_unitsFilter == value)
          return;
        _unitsFilter = value;
        FilterUnits(value);
        NotifyPropertyChanged("UnitsFilter");
      }
    }

    /// <summary>
    /// Serves as the SaveCommand CanExecute, so Save is not offered until an item is selected.
    /// </summary>
    private bool CanSave => SelectedCoordinateSystem != null;

    public void Cancel() => _closeAction.Execute(null);

    public void ClearFilters()
    {
      _filters.Clear();
      // No predicates left means FilterCoordinateSystems passes every item.
      CoordinateSystemsPile.Refresh();
    }

    public void FilterBySearch(object obj)
    {
      var val = obj.ToString();
      // Splitting on single spaces means a double space gives an empty token, which Contains
      // always matches, so it does not hide items.
      var values = val.ToLower().Split(' ');
      if (string.IsNullOrEmpty(val))
      {
        RemoveFilter("Search");
        return;
      }

      // An item matches if its WKID starts with the raw text (e.g. "326" matches 32633) or if
      // every lowercase token occurs in its SearchString (e.g. "utm 33" needs both "utm" and
      // "33").
      AddFilterAndRefresh("Search", cs =>
        cs.Wkid.ToString().StartsWith(val, StringComparison.Ordinal)
        || values.All(cs.SearchString.ToLower().Contains));
    }

    public void FilterCategory(object obj)
    {
      var val = obj.ToString();
      // A value ending in the localized "All" text, or an empty value, removes the filter rather
      // than matching against it.
      if (val.EndsWith(Strings.CoordinateSystem_Filter_All, StringComparison.Ordinal) || string.IsNullOrEmpty(val))
      {
        RemoveFilter("Category");
        return;
      }

      // Matching is an exact, case-sensitive comparison with the item's value.
      AddFilterAndRefresh("Category", cs => cs.Category.Equals(val));
    }

    public void FilterCoordinateSystemType(object obj)
    {
      var val = obj.ToString();
      if (val.EndsWith(Strings.CoordinateSystem_Filter_All, StringComparison.Ordinal) || string.IsNullOrEmpty(val))
      {
        RemoveFilter("CoordinateSystemType");
        return;
      }

      AddFilterAndRefresh("CoordinateSystemType", cs => cs.CoordinateSystemType.Equals(val));
    }

    public void FilterRegion(object obj)
    {
      var val = obj.ToString();
      if (val.EndsWith(Strings.CoordinateSystem_Filter_All, StringComparison.Ordinal) || string.IsNullOrEmpty(val))
      {
        RemoveFilter("Region");
        return;
      }

      AddFilterAndRefresh("Region", cs => cs.Region.Equals(val));
    }

    public void FilterUnits(object obj)
    {
      var val = obj.ToString();
      if (val.EndsWith(Strings.CoordinateSystem_Filter_All, StringComparison.Ordinal) || string.IsNullOrEmpty(val))
      {
        RemoveFilter("Units");
        return;
      }

      AddFilterAndRefresh("Units", cs => cs.Units.Equals(val));
    }

    public void RemoveFilter(string filterName)
    {
      // Returns early when no such filter was set, which avoids an unneeded refresh.
      if (!_filters.Remove(filterName))
        return;
      CoordinateSystemsPile.Refresh();
      NotifyPropertyChanged(nameof(FilteredItemCount));
    }

    public void Save()
    {
      CloseTrigger = true;
      // SelectedCoordinateSystem is not null here when run through SaveCommand, because CanSave
      // guards it.
      ResultantWkt = SelectedCoordinateSystem.PrjWkt;
      ResultantWkId = SelectedCoordinateSystem.Wkid;
      ResultantBoundingBox = SelectedCoordinateSystem.BoundingBox;
      _closeAction.Execute(null);
    }

    private static void ExecuteHelpCommand() =>
      SystemProcess.Start("https://help.example/en/help/cad-plugin/index.html#/Assigning_a_coordinate_system/00w200000031000000/");

    private void ActiveLiveSorting(ICollectionView collectionView, IList<string> involvedProperties)
    {
      var collectionViewLiveShaping = collectionView as ICollectionViewLiveShaping;

      if (collectionViewLiveShaping == null)
        return;

      if (!collectionViewLiveShaping.CanChangeLiveSorting)
        return;

      foreach (var property in involvedProperties)
      {
        collectionViewLiveShaping.LiveSortingProperties.Add(property);
      }

      collectionViewLiveShaping.IsLiveSorting = true;
    }

    private void AddFilterAndRefresh(string name, Predicate<CoordinateSystemViewModel> predicate)
    {
      // When only one item is left after filtering, it is selected automatically, so the user can
      // save without clicking it.
      _filters[name] = predicate;
      CoordinateSystemsPile.Refresh();
      if (FilteredItemCount == 1)
      {
        SelectedCoordinateSystem = (CoordinateSystemViewModel)CoordinateSystemsPile.CurrentItem;
        NotifyPropertyChanged("SelectedCoordinateSystem");
      }
      NotifyPropertyChanged(nameof(FilteredItemCount));
    }

    private void ImportGeodataCS()
    {
      // With the default code -1 this check decides whether the import can go on.
      if (!ArcGISForCad.CoordinateSystem.CoordinateSystem.IsValidWktId(_geodataEpsgCode))
      {
        MessageBox.Show(Strings.CoordinateSystem_NoSupportGEODATACoordinateSystemFound);
        return;
      }

      // Looks the code up in the shared JSON repository, not in a repository passed to the
      // constructor.
      var csFound = JsonCoordinateSystemRepository.Repository?.CoordinateSystems?
        .FirstOrDefault(x => x.Wkid == _geodataEpsgCode);
      // If no entry matches the code, the user is told and the window stays open.
      if (csFound == null)
      {
        MessageBox.Show(Strings.CoordinateSystem_NoSupportGEODATACoordinateSystemFound);
        return;
      }
      ResultantWkId = csFound.Wkid;
      ResultantWkt = csFound.Wkt;
      ResultantBoundingBox = csFound.BoundingBox;
      CloseTrigger = true;
      _closeAction.Execute(null);
    }

    private void ImportCSFile()
    {
      var dlg = new OpenFileDialog()
        { DefaultExt = ".prj", Filter = "txt files (*.prj)|*.prj|All files(*.*)|*.*", CheckFileExists = true, CheckPathExists = true };
      var showOpenFileAsNativeFileDialog = dlg.ShowDialog();
      // Only an explicit false result stops here, and a null result goes on to read the file.
      if (showOpenFileAsNativeFileDialog != null && !showOpenFileAsNativeFileDialog.GetValueOrDefault())
      {
        MessageBox.Show(Strings.CoordinateSystem_FileNotFound);
        return;
      }
      CloseTrigger = true;
      // Only the WKT is set here, so ResultantWkId and ResultantBoundingBox keep their earlier
      // values.
      ResultantWkt = ArcGISForCad.CoordinateSystem.CoordinateSystem.ReadWkt(dlg.FileName);
      _closeAction.Execute(null);
    }

    /// <summary>
    /// Setting an empty string goes through FilterBySearch, which removes the search filter.
    /// </summary>
    private void ClearSearchString() => SearchFilter = "";

    private bool FilterCoordinateSystems(object obj) =>
      _filters.Values.Aggregate(true, (previousValue, predicate) => previousValue && predicate((CoordinateSystemViewModel) obj));

    private void MarkFavorites()
    {
      var favs = FavoriteCoordinateSystems.GetFavorites();
      foreach (var fav in favs)
      {
        // A stored favorite with no matching WKID is skipped without error.
        var current = ((ObservableCollection<CoordinateSystemViewModel>)CoordinateSystemsPile.SourceCollection)
          .FirstOrDefault(x => x.Wkid == fav);
        if (current != null)
          current.IsFavorite = true;
      }
      // Sorting descending on IsFavorite puts favorites (true) ahead of the other items.
      CoordinateSystemsPile.SortDescriptions.Add(new SortDescription("IsFavorite", ListSortDirection.Descending));
    }

    private void NotifyPropertyChanged(string property) => Notify(property);
  }
}
