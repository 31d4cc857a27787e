/*
 * Wraps one coordinate system, passes its properties through for display, filtering and searching,
 * and tracks whether it is a favorite. Two commands share one toggle, and IsFavorite decides which
 * of them is enabled. A toggle updates the stored favorites list and the IsFavorite property,
 * which the list view's live sorting watches.
 */
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.UI.Common;
using Command = ArcGISForCad.UI.Common.Command;

namespace ArcGISForCad.UI.CoordinateSystem.ViewModels
{
  internal class CoordinateSystemViewModel : ViewModel
  {
    private readonly ArcGISForCad.CoordinateSystem.CoordinateSystem _coordinateSystem;
    private bool _isFavorite;

    public CoordinateSystemViewModel(ArcGISForCad.CoordinateSystem.CoordinateSystem coordinateSystem)
    {
      _coordinateSystem = coordinateSystem;
      IsFavorite = false;
      SetFavoriteCommand = new Command(CanFavorite, ToggleFavorite);
      UnFavoriteCommand = new Command(CanRemoveFavorite, ToggleFavorite);
    }

    public Command SetFavoriteCommand { get; }
    public Command UnFavoriteCommand { get; }

    public string Area => _coordinateSystem.Area;

    public BoundingBox BoundingBox => _coordinateSystem.BoundingBox;

    public string Category => _coordinateSystem.Category;

    public string CoordinateSystemType => _coordinateSystem.CoordinateSystemType.DisplayName;

    public string Description => _coordinateSystem.Description;

    public string DisplayName => _coordinateSystem.DisplayName;

    public string ExtendedCategory => _coordinateSystem.ExtendedCategory;

    /// <summary>
    /// Set raises a change notification, and the list's live sorting on this property depends on
    /// it.
    /// </summary>
    public bool IsFavorite { get => _isFavorite; set => Set(nameof(IsFavorite), ref _isFavorite, value); }

    public string PrjWkt => _coordinateSystem.PrjWkt;

    public string Region => _coordinateSystem.Region;

    /// <summary>
    /// Fields are joined with spaces, so a search token can match inside any one of them.
    /// </summary>
    public string SearchString => DisplayName + " " + Description + " " + Area + " " + ExtendedCategory + " " + Units;

    public string Units => _coordinateSystem.Units;

    public int Wkid => _coordinateSystem.Wkid;

    private bool CanFavorite() => !IsFavorite;
    private bool CanRemoveFavorite() => IsFavorite;

    /// <summary>
    /// The stored list is updated before the flag, so the two stay in step even if the notification
    /// triggers a re-sort.
    /// </summary>
    private void ToggleFavorite()
    {
      if (IsFavorite)
      {
        FavoriteCoordinateSystems.RemoveWkid(Wkid);
        IsFavorite = false;
      } 
      else
      {
        FavoriteCoordinateSystems.AddWkid(Wkid);
        IsFavorite = true;
      }
    }
  }
}
