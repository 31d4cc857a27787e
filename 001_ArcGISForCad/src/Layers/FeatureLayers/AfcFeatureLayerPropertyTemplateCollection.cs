/*
 * Holds feature layer property templates with at most one template per layer name and geometry
 * type when items are added through Add or AddOrReplace. Lookups that miss fall back to the
 * current session's collection, so a document-level collection can defer to session defaults.
 */
using ArcGISForCad.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.App;

namespace ArcGISForCad.Layers.FeatureLayers
{
    public class AfcFeatureLayerPropertyTemplateCollection : ICollection<AfcFeatureLayerPropertyTemplate>
    {
        private readonly List<AfcFeatureLayerPropertyTemplate> _templateCollection;

        public AfcFeatureLayerPropertyTemplateCollection(IEnumerable<AfcFeatureLayerPropertyTemplate> templateList)
        {
            // The input sequence is copied as given, so any duplicates it contains are kept.
            _templateCollection = templateList.ToList();
        }

        public AfcFeatureLayerPropertyTemplateCollection()
        {
            _templateCollection = new List<AfcFeatureLayerPropertyTemplate>();
        }

        public int Count => _templateCollection.Count;
        public bool IsReadOnly => false;

        /// <summary>
        /// An item whose name and geometry type already exist is ignored silently.
        /// </summary>
        public void Add(AfcFeatureLayerPropertyTemplate item)
        {
            if (!Contains(item))
                _templateCollection.Add(item);
        }

        /// <summary>
        /// The replacement is appended at the end, so a match at index 0 of [A, B, C] gives [B, C,
        /// A'].
        /// </summary>
        public void AddOrReplace(AfcFeatureLayerPropertyTemplate item)
        {
            if (!Contains(item))
                _templateCollection.Add(item);
            else
            {
                var toRemove = _templateCollection.FirstOrDefault(x => x.Name == item.Name && x.GeometryType == item.GeometryType);
                if (toRemove != null)
                {
                    _templateCollection.Remove(toRemove);
                    _templateCollection.Add(item);
                }
            }
        }

        public void Clear()
        {
            _templateCollection.Clear();
        }

        /// <summary>
        /// Matching is by Name and GeometryType only, not by reference.
        /// </summary>
        public bool Contains(AfcFeatureLayerPropertyTemplate item)
        {
            return _templateCollection.Any(x => x.Name == item.Name && x.GeometryType == item.GeometryType);
        }

        /// <summary>
        /// Items are written from arrayIndex onward; the array must have room for Count items after
        /// it.
        /// </summary>
        public void CopyTo(AfcFeatureLayerPropertyTemplate[] array, int arrayIndex)
        {
            foreach (var template in _templateCollection)
                array.SetValue(template, arrayIndex++);
        }

        /// <summary>
        /// Exposes the inner list itself, so additions made through it skip the duplicate check.
        /// </summary>
        public List<AfcFeatureLayerPropertyTemplate> FeatureLayerPropertyTemplates => _templateCollection;

        public AfcFeatureLayerPropertyTemplate GetFeatureLayerPropertyTemplate(String layerName, GeometryType geometryType)
        {
            var template = _templateCollection.FirstOrDefault(x => x.Name == layerName && x.GeometryType == geometryType);
            // The fallback is skipped when this is the session's own collection, which keeps the
            // lookup from calling itself forever.
            if (template == null)
                template = AfcSession.CurrentSession.FeatureLayerPropertyTemplateCollection == this ? null : 
                    AfcSession.CurrentSession.FeatureLayerPropertyTemplateCollection.GetFeatureLayerPropertyTemplate(layerName, geometryType);
            return template;
        }

        public IEnumerator<AfcFeatureLayerPropertyTemplate> GetEnumerator()
        {
            return _templateCollection.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Removal uses the list's own equality, not the name and geometry type key that Contains
        /// uses.
        /// </summary>
        public bool Remove(AfcFeatureLayerPropertyTemplate item)
        {
            return _templateCollection.Remove(item);
        }
    }
}
