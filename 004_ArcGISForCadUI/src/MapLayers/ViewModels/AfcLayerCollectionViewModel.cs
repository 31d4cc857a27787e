/*
 * Groups the layer-panel controls for one CAD document: three child lists for document feature
 * layers, web feature layers and imagery layers, plus bulk commands that act on them. Commands
 * forward to the session's map-layer and feature-layer services, always passing the current _doc.
 * _doc follows the session's document-changed event, while RebuildLayers also rebuilds the child
 * lists for a new document. Unsubscribe detaches the handler and the children when the view model
 * is discarded.
 */
using System;
using System.Linq;
using ArcGISForCad.App;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.MapLayers;
using ArcGISForCad.Services;
using ArcGISForCad.UI.Common;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

namespace ArcGISForCad.UI.MapLayers.ViewModels;

internal class AfcLayerCollectionViewModel : ViewModel
{
    #region Private Fields

    private AfcDocument _doc;

    #endregion Private Fields

    #region Private Properties

    /// <summary>
    /// Both services are read from the current session at each use rather than cached; every
    /// command calls them with ?. so a null service makes that command do nothing.
    /// </summary>
    private static IFeatureLayerService FeatureLayerService => AfcSession.CurrentSession.FeatureLayerService;

    private static IMapLayerService MapLayerService => AfcSession.CurrentSession.MapLayerService;

    #endregion Private Properties

    #region Constructors

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="afcDoc"></param>
    public AfcLayerCollectionViewModel(AfcDocument afcDoc)
    {
        _doc = afcDoc;
        this.DocumentFeatureLayerCollectionViewModel = new DocumentFeatureLayerCollectionViewModel(afcDoc);
        this.WebFeatureLayerCollectionViewModel = new WebFeatureLayerCollectionViewModel(afcDoc);
        this.ImageryLayerCollectionViewModel = new ImageryLayerCollectionViewModel(afcDoc);

        // The handler keeps _doc pointing at the active document; Unsubscribe removes it.
        AfcSession.CurrentSession.OnDocumentChanged += this.OnDocumentChanged;

        this.Commands.AddCommand("AllLayersVisibility", this.AllLayerVisibilityCommand);
        this.Commands.AddCommand("AllLayersTransparency", this.AllLayersTransparency);
        this.Commands.AddCommand("SetAllDynamic", this.SetAllDynamic);
        this.Commands.AddCommand("RedrawAllLayers", _ =>
        {
            // The imagery commands act on the WebImageLayer of every entry currently in the
            // imagery list.
            MapLayerService?.RedrawLayers(this._doc, this.ImageryLayerCollectionViewModel.ImageryLayersViewModels.Select(l=>l.WebImageLayer).ToList());
        });
        this.Commands.AddCommand("RemoveImageryLayers", _ =>
        {
            MapLayerService?.RemoveLayers(this._doc, this.ImageryLayerCollectionViewModel.ImageryLayersViewModels.Select(l=>l.WebImageLayer).ToList());
        });
        this.Commands.AddCommand("ZoomToAllLayers", _ =>
        {
            MapLayerService?.ZoomToLayers(this._doc, this.ImageryLayerCollectionViewModel.ImageryLayersViewModels.Select(l=>l.WebImageLayer).ToList());
        });

        this.Commands.AddCommand("FL_ZoomAll",
            _ =>
            {
                // The parameter is cast to string; "web" in any letter case picks the map's web
                // feature layers, and any other value, null included, picks the document feature
                // layers.
                FeatureLayerService?.ZoomFeatureLayer(this._doc, string.Equals((string)_, "web", StringComparison.InvariantCultureIgnoreCase)
                    ? this._doc.Map.WebFeatureLayers
                    : this._doc.Map.DocumentFeatureLayers);
            });
        this.Commands.AddCommand("FL_RemoveAll",
            _ =>
            {
                FeatureLayerService?.RemoveFeatureLayer(this._doc, string.Equals((string)_, "web", StringComparison.InvariantCultureIgnoreCase)
                    ? this._doc.Map.WebFeatureLayers
                    : this._doc.Map.DocumentFeatureLayers, true);
            });
    }

    #endregion Constructors

    #region Public Properties

    public DocumentFeatureLayerCollectionViewModel DocumentFeatureLayerCollectionViewModel { get; }

    public ImageryLayerCollectionViewModel ImageryLayerCollectionViewModel { get; }

    public WebFeatureLayerCollectionViewModel WebFeatureLayerCollectionViewModel { get; }

    #endregion Public Properties

    #region Public Methods

    public void RebuildLayers(AfcDocument afcDoc)
    {
        // Removing the handler before adding it keeps it from being registered twice however often
        // this runs.
        AfcSession.CurrentSession.OnDocumentChanged -= this.OnDocumentChanged;

        this._doc = afcDoc;
        // Unlike OnDocumentChanged, which only swaps _doc, this also rebuilds the three child
        // lists for the new document.
        this.DocumentFeatureLayerCollectionViewModel.Rebuild(this._doc);
        this.WebFeatureLayerCollectionViewModel.Rebuild(this._doc);
        this.ImageryLayerCollectionViewModel.Rebuild(this._doc);

        AfcSession.CurrentSession.OnDocumentChanged += this.OnDocumentChanged;
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// all layers transparency setting
    /// </summary>
    /// <param name="obj"></param>
    private void AllLayersTransparency(object obj)
    {
        // The parameter's text is parsed as a double in the current culture; text that does not
        // parse leaves transparency unchanged. Convert.ToInt32 rounds halves to even, so 42.5
        // becomes 42 and 43.5 becomes 44.
        if (!double.TryParse(obj.ToString(), out var value)) return;
        var trans = Convert.ToInt32(value);
        var layers = this.ImageryLayerCollectionViewModel.ImageryLayersViewModels.Select(l=>l.WebImageLayer).ToList();
        MapLayerService?.AdjustTransparency(this._doc, layers, trans);
    }


    /// <summary>
    /// all layers visibility
    /// </summary>
    /// <param name="obj"></param>
    private void AllLayerVisibilityCommand(object obj)
    {
        var imageryCollection = this.ImageryLayerCollectionViewModel.ImageryLayersViewModels;


        // A null or empty imagery list leaves nothing to change.
        if (imageryCollection is not { Count: > 0 }) return;

        var allVisibility = this.ImageryLayerCollectionViewModel.AllVisibility;
        //if collection is one and not visibility is value not change
        if (imageryCollection.Count == 1)
        {
            if (imageryCollection.First().IsVisible == allVisibility)
            {
                return;
            }
        }

        // With two or more layers the service is called even if every layer already matches; only
        // a single layer is checked first, so one visible layer with AllVisibility true returns
        // above without a call.
        MapLayerService?.SetVisibility(this._doc,
            imageryCollection.Select(l=>l.WebImageLayer).ToList(), allVisibility);
    }

    private void SetAllDynamic(object obj)
    {
        var imageryCollection = this.ImageryLayerCollectionViewModel.ImageryLayersViewModels;


        if (imageryCollection is not { Count: > 0 }) return;

        var allDynamic = this.ImageryLayerCollectionViewModel.AllDynamic;
        //if collection is one and not dynamic is value not change
        if (imageryCollection.Count == 1)
        {
            if (imageryCollection.First().Dynamic == allDynamic)
            {
                return;
            }
        }

        // Same rule as visibility, comparing AllDynamic with the single entry's Dynamic flag.
        MapLayerService?.SetDynamic(this._doc,
            imageryCollection.Select(l=>l.WebImageLayer).ToList(), allDynamic);
    }

    private void OnDocumentChanged(object sender, AfcSession.DocumentChangedArgs e)
    {
        // Only the document reference changes here; rebuilding the child lists is left to
        // RebuildLayers.
        this._doc = e.NewDocument;
    }

    #endregion Private Methods


    /// <summary>
    /// Detaches this view model and its three lists from the session and the map, when the palette
    /// that holds it is removed.
    /// </summary>
    public void Unsubscribe()
    {
        AfcSession.CurrentSession.OnDocumentChanged -= this.OnDocumentChanged;
        this.DocumentFeatureLayerCollectionViewModel.Unsubscribe();
        this.WebFeatureLayerCollectionViewModel.Unsubscribe();
        this.ImageryLayerCollectionViewModel.Unsubscribe();
    }
}
