using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Internal;

namespace ArcGISForAutoCAD.Maps
{
    /// <summary>
    /// Collection specifically to handle transient layers
    /// Different mapLayers may have the same transientMapLayer if they are on
    /// the same basemap 
    /// </summary>
    public class TransientMapLayerCollection : List<TransientMapLayer>, IDisposable
    {
        // Dispose each item and then remove them from the collection
        // This is specifically for the case where the view is recreated 
        // when a new extent is set.
        public void Dispose()
        {
            // Each item is disposed before the list is cleared, so no layer leaves the collection
            // with its resources still held.
            ForEach(item => item.Dispose());
            Clear();
        }

        // Handles the case where the index is used on the base collection
        public void Dispose(int item)
        {
            // The item is disposed before RemoveAt so the reference is still reachable by index;
            // removing first would shift the list and dispose the wrong item.
            this[item].Dispose();
            RemoveAt(item);
        }

        public void EraseTransients(TransientManager manager)
        {
            ForEach(item => item.EraseTransient(manager));
        }

        public bool ExtractTransient(int mapLayerId, int viewId, string fileName)
        {
            var item = Find(x => x.MapLayerId == mapLayerId && x.ViewPortId == viewId);
            if(item != null) 
            {
                return item.Save(fileName);
            }
            return false;
        }

        public Point3d? GetTransientPosition(int mapLayerId, int viewId, out double geogHeight, out double geogWidth)
        {
            // Both sizes stay zero when no layer matches, and the method then returns null.
            geogHeight = geogWidth = 0;
            var item = Find(x => x.MapLayerId == mapLayerId && x.ViewPortId == viewId);
            if (item != null)
            {
                return item.GetCurrentPosition(out geogHeight, out geogWidth);
            }
            return null;
        }

        public void RefreshTransients(int viewId)
        {
            using var tm = TransientManager.CurrentTransientManager;
            // For relevant transientMapLayers, refresh
            ForEach(item =>
            {
                if (item.ViewPortId == viewId)
                {
                    item.Refresh(tm);
                }
            });
        }

        public void RemoveTransientLayer(int mapLayerId)
        {
            using var tm = TransientManager.CurrentTransientManager;
            // Transients are erased while the matching items are still in the list; RemoveAll
            // afterwards only drops the references, so every layer with this id loses its graphics
            // in all viewports.
            FindAll(x => x.MapLayerId == mapLayerId).ForEach(x => x.EraseTransient(tm));
            RemoveAll(x => x.MapLayerId == mapLayerId);
        }

        public void RemoveTransientLayers()
        {
            using (TransientManager manager = TransientManager.CurrentTransientManager)
            {
                // The manager is released before Clear, so the items are erased but not disposed
                // here.
                EraseTransients(manager);
            }
            Clear();
        }

        public void ReplaceTransientLayer(int mapLayerId, int viewId, TransientMapLayer newMapLayer)
        {
            using (TransientManager manager = TransientManager.CurrentTransientManager)
            {
                // Removing before adding keeps a single entry per map layer and viewport; if no
                // entry matches, the new layer is simply added.
                RemoveItem(manager, mapLayerId, viewId);
                AddItem(manager, newMapLayer, viewId);
            }
        }

        private void AddItem(TransientManager manager, TransientMapLayer item, int viewport)
        {
            Add(item);
            // The transient is drawn only in the given viewport, so several viewports can show the
            // same map layer at different extents.
            item.AddTransient(manager,
                              TransientDrawingMode.DirectShortTerm,
                              128,
                              new IntegerCollection { viewport });
        }

        private void AddTransients(TransientManager manager, TransientDrawingMode drawingMode, int subDrawingMode)
        {
            ForEach(item => item.AddTransient(manager, drawingMode, subDrawingMode));
        }

        private void AddTransients(TransientManager manager, TransientDrawingMode drawingMode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            ForEach(item => item.AddTransient(manager, drawingMode, subDrawingMode, viewportNumbers));
        }

        private void EraseTransients(TransientManager manager, bool dispose)
        {
            ForEach(item => item.EraseTransient(manager, dispose));
        }

        /// <summary>
        /// This removes the item from the collection, but also erases the transient
        /// </summary>
        /// <param name="mapLayerId">the id of the mapLayer item to be removed from collection</param>
        /// <param name="viewport">the viewport of the item to be removed</param>
        private void RemoveItem(TransientManager manager, int mapLayerId, int viewport)
        {
            // Only the first match on map layer and viewport is taken, so the pair is expected to
            // be unique in the collection.
            var item = Find(x => x.MapLayerId == mapLayerId && x.ViewPortId == viewport);
            if (item != null)
            {
                Remove(item);
                // The item leaves the list before its transient is erased, and the erase also
                // disposes it.
                item.EraseTransient(manager, true);
            }
        }
    }
}
