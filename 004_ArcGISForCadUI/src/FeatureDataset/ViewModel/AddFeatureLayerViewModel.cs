/*
 * Builds a new feature layer from a template layer for the document. The name and conditions are
 * checked, then the template is cloned and given the chosen name and geometry type. The Preview
 * and Commit commands both go through CreateNewDocumentFeatureLayer: preview selects features with
 * the result, and commit adds it to the document and commits it.
 */
using System;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.FeatureLayers;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    internal class AddFeatureLayerViewModel : FeatureLayerViewModel
    {
        public AddFeatureLayerViewModel(AfcDocument afcDoc, AfcDocumentFeatureLayer documentFeatureLayer) : base(afcDoc, documentFeatureLayer, null)
        {
            IsNewFeatureLayer = true;
            _name = string.Empty;
            // Starts from the template's geometry type; any change here is written onto the clone
            // during creation.
            GeometryType = Instance.GeometryType;

            Commands.AddCommand("Preview", Preview);
            // Commit is enabled only while the inherited CanCommitFeatureLayer is true.
            Commands.AddCommand("Commit", (x) => { CommitAndClose(); }, (x) => CanCommitFeatureLayer);
        }

        #region Override

        internal override void Preview(object param)
        {
            try
            {
                // Each preview builds a fresh layer that is never added to the document, and
                // exceptions are swallowed so a failed preview does nothing.
                var dfl = CreateNewDocumentFeatureLayer();
                if (dfl == null)
                {
                    return;
                }

                FeatureLayerService.SelectAllFeatures(Doc, dfl);
            }
            catch (Exception)
            {
            }
        }


        #endregion

        #region Geometry type

        private GeometryType _geometryType;

        public GeometryType GeometryType
        {
            get => _geometryType;
            set => Set(nameof(GeometryType), ref _geometryType, value);
        }

        #endregion

        /// <summary>
        /// 新建文档要素图层
        /// </summary>
        public AfcDocumentFeatureLayer CreateNewDocumentFeatureLayer()
        {
            //验证名称
            if (!CheckName())
            {
                return null;
            }

            //验证条件
            if (!CompositeConditionViewModel.FinalizeConditions())
            {
                return null;
            }

            FeatureSchemaViewModel.CommitNewFields();
            var v = Instance.DeepClone();
            // The entered name becomes the new layer's Handle.
            v.Handle = Name;
            v.GeometryType = GeometryType;
            var dfl = FeatureLayerService.CreateNewDocumentFeatureLayer(Doc, v);

            return dfl;
        }

        public AfcDocumentFeatureLayer CreatedLayer { get; set; }


        public AfcDocumentFeatureLayer CommitFeatureLayer()
        {
            var dfl = CreateNewDocumentFeatureLayer();
            if (dfl == null)
            {
                return null;
            }

            // If the document rejects the layer, nothing is committed; CreatedLayer is set only
            // when both the add and the commit succeed.
            if (!Doc.AddDocumentFeatureLayer(dfl))
            {
                return null;
            }

            var b = FeatureLayerService.CommitFeatureLayer(Doc, dfl);
            if (b)
            {
                return CreatedLayer = dfl;
            }

            return null;
        }

        private void CommitAndClose()
        {
            if (CommitFeatureLayer() != null)
            {
                // Closing is signalled only on success, so a failed commit leaves the form open.
                CloseTrigger = true;
            }
        }
    }
}
