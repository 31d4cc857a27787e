using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Sharing;

namespace ArcGISForCad.Services
{
    /// <summary>
    /// The host's actions on the feature layers of a document and on their CAD features.
    /// </summary>
    public interface IFeatureLayerService
    {
        Action<AfcDocument, IFeatureSchema> ActivateSymbolLayer { get; }
        Func<AfcDocument, AfcDocumentFeatureLayer> AddNewDocumentFeatureLayer { get; }
        Action<AfcDocument, IFeatureSchema, string, string> AssignSymbol { get; }
        Func<AfcDocument, IFeatureSchema, string, bool> AssignSymbolLayer { get; }
        Func<AfcDocument, AfcWebFeatureLayer, string, Task<bool>> ChangeBranchVersion { get; }
        Action<AfcDocument, IEnumerable<ModifiedFeatureDto>> CommitFeatureChanges { get; }
        Func<AfcDocument, AfcFeatureLayer, bool> CommitFeatureLayer { get; }
        Func<AfcDocument, InsensitiveComparisonString, bool> ContainsFeatureLayer { get; }
        Action<AfcDocument, IFeatureSchema> CreateFeature { get; }
        Action<AfcDocument, IFeatureSchema> CreateFeatureLayerPropertyTemplate { get; }
        Func<AfcDocument, DocumentFeatureLayerDto, AfcDocumentFeatureLayer> CreateNewDocumentFeatureLayer { get; }
        Func<AfcDocument, IReadOnlyList<AfcWebFeatureLayer>, Task<bool>> DiscardEdits { get; }
        Action<AfcDocument, AfcFeatureLayer, IReadOnlyList<AfcFeatureLayer>> ElevateToField { get; }
        Func<AfcDocument, IReadOnlyList<AfcWebFeatureLayer>, bool> Extract { get; }
        Action<AfcDocument, IFeatureSchema> GenerateLabels { get; }
        Func<AfcDocument, IFeatureSchema, IReadOnlyList<CadFeature>> GetCadFeatures { get; }
        Action<AfcDocument, IFeatureSchema> Identify { get; }
        Action<AfcDocument, IFeatureSchema> ManageSymbol { get; }
        Action<AfcDocument, IFeatureSchema> OpenAttributeTable { get; }
        Func<AfcWebFeatureLayer, Task> OpenBranchVersionCreate { get; }
        Func<AfcWebFeatureLayer, Task> OpenBranchVersionManage { get; }
        Action<AfcWebFeatureLayer> OpenDefinitionQuerySet { get; }
        Action<AfcDocument, IFeatureSchema> OpenFeatureLayerSymbolLayerAssign { get; }
        Func<AfcDocument, AfcFeatureLayer, AfcSubtypeLayer, Task> OpenProperties { get; }
        Action<AfcDocument, IFeatureSchema> PickLabel { get; }
        Action<AfcDocument, IFeatureSchema, string, string> RedrawFeatures { get; }
        Action<AfcDocument, IReadOnlyList<AfcFeatureLayer>, bool> RemoveFeatureLayer { get; }
        Action<AfcDocument, IFeatureSchema> SelectAllFeatures { get; }
        Action<AfcDocument, IFeatureSchema> SelectAllFeaturesAndZoom { get; }
        Action<AfcDocument, List<CadFeature>> SelectAndZoomFeatures { get; }
        Action<AfcDocument, IFeatureSchema, EventHandler<EventArgs>> SelectByAttributes { get; }
        Action<AfcDocument, IFeatureSchema> SelectFeatureObjects { get; }
        Action<AfcDocument, IEnumerable<CadFeature>> SelectFeatures { get; }
        Action<AfcDocument, IReadOnlyList<AfcWebFeatureLayer>, bool> SetLocked { get; }
        Func<AfcDocument, IReadOnlyList<AfcDocumentFeatureLayer>, IReadOnlyList<AfcDocumentFeatureLayer>, Task<AfcFeatureServicePublishResponse>> ShareAsFeatureServiceAsync { get; }
        Func<AfcFeatureLayer, bool> SupportsElevateToField { get; }
        Func<AfcDocument, IFeatureSchema, bool> SupportsSymbolLayerActivation { get; }
        Func<AfcDocument, IReadOnlyList<AfcWebFeatureLayer>, bool, Task> Synchronize { get; }
        Action<AfcDocument, IReadOnlyList<AfcFeatureLayer>, bool> ToggleVisibility { get; }
        Func<AfcDocument, AfcDocumentFeatureLayer, string, bool> TryChangeFeatureLayerName { get; }
        Action<AfcDocument, IFeatureSchema> ViewAttachment { get; }
        Action<AfcDocument, IReadOnlyList<IFeatureSchema>> ZoomFeatureLayer { get; }
    }
}
