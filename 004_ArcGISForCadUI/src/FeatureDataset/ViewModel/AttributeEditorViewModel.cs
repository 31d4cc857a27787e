/*
 * Drives an attribute editor over a group of CAD features sorted by feature schema. The
 * constructor takes the schema-to-features map from the DTO, builds one data object per feature
 * layer with its subtype sublayers, and picks the first schema as the current layer. Choosing a
 * key from Layers sets FeatureLayer. That computes the features for that layer, builds a field
 * collection in which any field whose values differ across those features shows a varies marker,
 * and selects those features in the document. One command commits modified features and closes;
 * the other only closes.
 */
using System;
using System.Collections.Generic;
using ArcGISForCad.App;
using System.Linq;
using ArcGISForCad.UI.FeatureDataset.DTO;
using ArcGISForCad.Document;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
  internal class AttributeEditorViewModel : BaseFeatureLayerTrackingViewModel
  {
    /// <summary>
    /// Put in front of the localized varies text to make the placeholder that FindVariants writes
    /// into differing fields.
    /// </summary>
    internal const string VariesMagicString = "\u200B\u00A0\u00A0";

    private ObservableFeatureFieldCollection _featureFieldCollection;
    private IFeatureSchema _featureLayer;
    private readonly int _totalFeatureCount;
    private string _layerKey;

    public AttributeEditorViewModel(AfcDocument afcDoc, FeatureSchemaCadFeatureMapDto dto) : base(afcDoc)
    {
      FeaturesDictionary = dto.SchemaFeaturesMap;
      RepresentedFeatureLayers = FeaturesDictionary.Keys.ToList();
      _totalFeatureCount = dto.TotalUniqueCount;

      FeatureLayerDataObjects = new List<FeatureLayerDataObject>();
      foreach (var schema in RepresentedFeatureLayers.OfType<AfcFeatureLayer>())
      {
        // The subtype list is optional per schema; a schema without an entry gets a data object
        // with no sublayers passed in.
        var featureLayers = dto.SubtypesDictionary.ContainsKey(schema) ? dto.SubtypesDictionary[schema] : null;
        if (featureLayers != null)
        {
          // Keeps only subtypes that are both listed in the DTO and currently sublayers of this
          // schema.
          var sublayers = featureLayers.Intersect(schema.SubLayers.OfType<AfcSubtypeLayer>()).ToList();
          FeatureLayerDataObjects.Add(new FeatureLayerDataObject(schema, sublayers));
        }
        else
        {
          FeatureLayerDataObjects.Add(new FeatureLayerDataObject(schema, null));
        }
      }

      // Takes the first key of the map, or null when it is empty; the null check in the
      // FeatureLayer setter then skips all updates.
      FeatureLayer = RepresentedFeatureLayers.FirstOrDefault();

      Commands.AddCommand("CommitEditsAndClose",
        x =>
        {
          CommitModifiedFeatures();

          // Commits first so the edits are applied before the view is told to close.
          CloseTrigger = true;
        },canExecute: x => ModifiedFeatures.Count > 0);

      Commands.AddCommand("CancelEditsAndClose",
        x =>
        {
          CloseTrigger = true;
        });
    }

    #region Databinding Properties

    public List<FeatureLayerDataObject> FeatureLayerDataObjects { get; }

    public Dictionary<string, IFeatureSchema> Layers
    {
      get { return GetComboxString(); }
    }

    /// <summary>
    /// Rebuilt on every access of Layers; a sublayer key reads "Parent / Sub", and Dictionary.Add
    /// throws if two names give the same key.
    /// </summary>
    private Dictionary<string, IFeatureSchema> GetComboxString()
    {
      Dictionary<string, IFeatureSchema> dict = new Dictionary<string, IFeatureSchema>();
      foreach (var dataObject in FeatureLayerDataObjects)
      {
        dict.Add(dataObject.PrimaryFeatureSchema.Name, dataObject.PrimaryFeatureSchema);
        foreach (var sublayer in dataObject.SubLayers)
        {
          dict.Add($"{dataObject.PrimaryFeatureSchema.Name} / {sublayer.Name}", sublayer);
        }
      }

      return dict;
    }

    /// <summary>
    /// For example, 3 features on the current layer out of 10 unique ones gives the localized label
    /// followed by ": 3/10".
    /// </summary>
    public string FeaturesFoundText => $"{Strings.AttributeEditor_FeaturesFound}: {SelectedFeatures.Count()}/{_totalFeatureCount}";

    public ObservableFeatureFieldCollection FeatureFieldCollection
    {
      get => _featureFieldCollection;
      private set
      {
        // The count in FeaturesFoundText depends on the current layer, so it is refreshed whenever
        // the field collection is replaced.
        if (Set(nameof(FeatureFieldCollection), ref _featureFieldCollection, value))
          Notify(nameof(FeaturesFoundText));
      }
    }

    public string LayerKey
    {
      get => _layerKey;
      set
      {
        // The value must be one of the Layers keys, or the indexer throws.
        if (Set(nameof(LayerKey), ref _layerKey, value))
          FeatureLayer = Layers[value];
      }
    }

    public IFeatureSchema FeatureLayer
    {
      get => _featureLayer;
      set
      {
        if (Set(nameof(FeatureLayer), ref _featureLayer, value))
        {
          if (value != null)
          {
            // Rebuilds the fields before selecting, and only for a non-null layer.
            UpdateSelectedFeaturesFieldValueSet();
            UpdateSelectionSet();
          }
        }
      }
    }

    internal void UpdateSelectionSet()
    {
      // With no features for the current layer, the document selection is left unchanged.
      if (!SelectedFeatures.Any()) return;
      FeatureLayerService.SelectFeatures(Doc, SelectedFeatures);
    }

    public ICollection<IFeatureSchema> RepresentedFeatureLayers { get; }

    public bool AllReadOnlyLayers
    {
      get => !RepresentedFeatureLayers.Any(x => x.SupportsFeatureEdits);
    }

    #endregion

    /// <summary>
    /// Recomputed on each access; for a subtype it intersects the parent's mapped features with
    /// every document feature of that subtype, and it yields nothing for other schema types or for
    /// subtypes not in the data objects.
    /// </summary>
    private IEnumerable<CadFeature> SelectedFeatures
    {
      get
      {
        if (FeatureLayer is AfcFeatureLayer)
          return FeaturesDictionary[FeatureLayer];

        if (FeatureLayer is AfcSubtypeLayer)
        {
          var subtype = FeatureLayer as AfcSubtypeLayer;
          var parent = subtype.Parent as AfcFeatureLayer;
          if (FeatureLayerDataObjects.Exists(x =>
            x.PrimaryFeatureSchema.Equals(parent) && x.SubLayers.Contains(subtype)))
          {
            //objects represented on the map
            var features = FeaturesDictionary[parent];
            //all the features in the layer
            var cadFeatures = FeatureLayerService.GetCadFeatures(Doc, subtype);

            return features.Intersect(cadFeatures);
          }
        }

        return Enumerable.Empty<CadFeature>();
      }
    }

    #region Fields

    private IDictionary<IFeatureSchema, IReadOnlyList<CadFeature>> FeaturesDictionary { get; }

    private static IEnumerable<Dictionary<IAfcField, IConvertible>> GetFieldValueSet(IFeatureSchema featureLayer,
      IEnumerable<CadFeature> features)
    {
      // A null schema yields an empty sequence, so callers get no field sets.
      if (featureLayer == null) yield break;

      foreach (var fieldValues in (from feature in features
                                   select feature.GetAttributes(featureLayer)))
      {
        yield return fieldValues;
      }
    }

    /// <summary>
    /// Uses the first feature's values as a baseline. For example, if field A reads 1, 1, 2 across
    /// three features, A becomes the varies value and is no longer compared, while B reading 5, 5,
    /// 5 keeps 5. Only fields of the first feature appear, and an empty input throws at First.
    /// </summary>
    private static IEnumerable<FieldsViewModel> FindVariants(IFeatureSchema featureSchema,
      IEnumerable<Dictionary<IAfcField, IConvertible>> collections, IConvertible varianceValue, bool isReadOnly = false)
    {
      Dictionary<IAfcField, IConvertible>[] fieldsValues = collections as Dictionary<IAfcField, IConvertible>[] ??
                                                          collections.ToArray();

      var variants = new Dictionary<IAfcField, IConvertible>(fieldsValues.First());

      var keys = new HashSet<IAfcField>(fieldsValues.First().Keys);

      var parent = featureSchema as AfcWebFeatureLayer;
      var subtype = featureSchema as AfcSubtypeLayer;
      if (subtype != null)
      {
        parent = subtype.Parent as AfcWebFeatureLayer;
      }
      if (parent != null)
      {
        // A locked parent web layer makes every field read-only, as does the passed flag or the
        // field's own ReadOnly.
        isReadOnly = isReadOnly || parent.IsLocked;
      }

      foreach (var dictionary in fieldsValues.Skip(1))
      {
        // these should all be the same for each subsequent object
        foreach (var pair in dictionary.Where(x => keys.Contains(x.Key)))
        {
          if (!Equals(pair.Value, variants[pair.Key]))
          {
            variants[pair.Key] = varianceValue;
            keys.Remove(pair.Key);
          }
        }
      }

      var subtypeField = featureSchema.SubtypeField;

      foreach (var keyValuePair in variants)
      {
        // The subtype field is recognised by matching field name, not by reference.
        var isSubtypeField = subtypeField != null && keyValuePair.Key.FieldName.Equals((string)subtypeField.FieldName);
        yield return new FieldsViewModel(keyValuePair.Key, isReadOnly || keyValuePair.Key.ReadOnly, isSubtypeField, keyValuePair.Value, true);
      }
    }

    private static ObservableFeatureFieldCollection GetObservableFeatureFieldCollection(IFeatureSchema featureSchema,
      IEnumerable<CadFeature> features)
    {
      var cadFeatures = features as CadFeature[] ?? features.ToArray();
      var fieldSets = GetFieldValueSet(featureSchema, cadFeatures);

      // A single read-only feature makes the whole collection read-only.
      var isReadOnlyLayer = cadFeatures.Any(x => x.IsReadOnly);

      return
        new ObservableFeatureFieldCollection(
          FindVariants(featureSchema, fieldSets,
            $"{VariesMagicString}*{Strings.Fields_Varies.ToUpper(AfcSession.CurrentSession.CurrentCulture)}*", isReadOnlyLayer),
          cadFeatures);
    }

    private void UpdateSelectedFeaturesFieldValueSet()
    {
      // Called whenever FeatureLayer changes to a non-null layer.
      var obsCollection = GetObservableFeatureFieldCollection(FeatureLayer, SelectedFeatures);

      FeatureFieldCollection = obsCollection;
    }

    #endregion
  }
}
