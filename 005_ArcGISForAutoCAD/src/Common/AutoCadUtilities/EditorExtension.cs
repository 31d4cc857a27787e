using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForCad.Common;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    using Document = Autodesk.AutoCAD.ApplicationServices.Document;

    /// <summary>
    /// Editor helpers for selection, zooming and viewport saving. Every selection result's
    /// SelectionSet is disposed before returning, so callers only get ObjectIds.
    /// </summary>
    public static class EditorExtension
    {
        /// <summary>
        /// The entry point is a mangled native export from accore.dll. It returns an ErrorStatus
        /// enum, which is marshalled here as a bool.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("accore.dll", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint="?acedVports2VportTableRecords@@YA?AW4ErrorStatus@Acad@@XZ")]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern bool acedVports2VportTableRecords();
        
        public static void CancelActiveCommand(this Document acadDoc)
        {
            // CMDACTIVE is non-zero while any command, script or dialog is running. When it is
            // zero, nothing is sent, so an idle prompt receives no stray input.
            if (Convert.ToInt32(AcadApp.GetSystemVariable("CMDACTIVE")) > 0)
            {
                // Two Ctrl+C (ASCII 3) characters cancel a nested command as well as the outer
                // one. The string is queued and runs after the current handler returns, not
                // immediately.
                acadDoc.SendStringToExecute(((char)3).ToString() + ((char)3).ToString(), false, true, false);
            }
        }

        public static Matrix3d CurrentWorldToDisplayMatrix(this Editor ed)
        {
            using (var vpTableRecord = ed.GetCurrentView())
            {
                // Builds the display-to-world transform: plane-to-world, then shift to the view
                // target, then undo the view twist. The inverse of that is world-to-display.
                var matWCS2DCS = Matrix3d.Rotation(-vpTableRecord.ViewTwist,
                                                   vpTableRecord.ViewDirection, vpTableRecord.Target) *
                                 Matrix3d.Displacement(vpTableRecord.Target - Point3d.Origin) *
                                 Matrix3d.PlaneToWorld(vpTableRecord.ViewDirection);
                return matWCS2DCS.Inverse();
            }
        }

        /// <summary>
        /// get current selections from editor, with respect to the Selection Filter and GeometryType, while no selection exists, prompt the user
        /// to select feature in interaction mode
        /// </summary>
        /// <param name="editor">current editor</param>
        /// <param name="filter">the Selection Filter</param>
        /// <param name="geometryType">the GeometryType</param>
        /// <param name="status">returned prompt status</param>
        /// <returns>Geometry ObjectId enumerable</returns>
        public static IEnumerable<ObjectId> GetCurrentSelectionOrPrompt(this Editor editor, SelectionFilter filter,
            GeometryType geometryType, out PromptStatus status)
        {
            // An implied selection that passes filtering wins. The user is prompted only when that
            // yields nothing, including when the filtered intersection is empty.
            var implied = editor.SelectImpliedIdsWithFilter(filter, geometryType, out status).ToArray();
            if (implied.Any())
            {
                return implied;
            }

            // The editor is not passed on here. Prompting goes through CommandHelper, which uses
            // its own editor.
            return CommandHelper.PromptEntities(filter, out status);
        }

        /// <summary>
        /// get current selections from editor, without filter, while no selection exists, prompt the user
        /// to select feature in interaction mode
        /// </summary>
        /// <param name="editor">current editor</param>
        /// <param name="promptStatus">returned prompt status</param>
        /// <returns>Geometry ObjectId enumerable</returns>
        public static IEnumerable<ObjectId> GetCurrentSelectionWithoutFilter(this Editor editor, out PromptStatus promptStatus)
        {
            var ids = editor.SelectImpliedIds(out promptStatus).ToArray();
            if (ids.Any())
            {
                return ids;
            }

            // A null filter means the prompt accepts any entity type.
            return CommandHelper.PromptEntities(null, out promptStatus);
        }

        /// <summary>
        /// select with filter and FeatureLayer geometry type limitation
        /// </summary>
        /// <param name="editor"></param>
        /// <param name="selectionFilter"></param>
        /// <param name="geometryType"></param>
        /// <returns></returns>
        public static IEnumerable<ObjectId> GetIds(this Editor editor, SelectionFilter selectionFilter, GeometryType geometryType, out PromptStatus promptStatus)
        {
            var idList = Enumerable.Empty<ObjectId>();
            // SelectAll scans the whole drawing without user interaction. A null filter selects
            // every entity.
            var selRes = selectionFilter == null ? editor.SelectAll() : editor.SelectAll(selectionFilter);
            promptStatus = selRes.Status;
            // Value is non-null only when the status is OK, so the short-circuit on Status guards
            // the Count access.
            if (selRes.Status == PromptStatus.OK && selRes.Value.Count > 0)
                idList = editor.Document.Database.FilterByGeometryType(selRes.Value?.GetObjectIds(), geometryType);
            // Disposal is safe even though the ids were taken first, because GetObjectIds copies
            // them into an array.
            selRes.Value?.Dispose();
            return idList;
        }

        /// <summary>
        /// select with filter (no interactive)
        /// </summary>
        /// <param name="editor"></param>
        /// <param name="selectionFilter"></param>
        /// <returns></returns>
        public static IEnumerable<ObjectId> GetIds(this Editor editor, SelectionFilter selectionFilter)
        {
            var idList = Enumerable.Empty<ObjectId>();
            var selRes = selectionFilter == null ? editor.SelectAll() : editor.SelectAll(selectionFilter);
            if (selRes.Status == PromptStatus.OK && selRes.Value.Count > 0)
                idList = selRes.Value?.GetObjectIds();
            selRes.Value?.Dispose();
            return idList;
        }

        /// <summary>
        /// select with filter and FeatureLayer geometry type limitation (no interactive)
        /// </summary>
        /// <param name="editor"></param>
        /// <param name="selectionFilter"></param>
        /// <param name="geometryType"></param>
        /// <returns></returns>
        public static IEnumerable<ObjectId> GetIds(this Editor editor, SelectionFilter selectionFilter, GeometryType geometryType)
        {
            var idList = Enumerable.Empty<ObjectId>();
            var selRes = selectionFilter == null ? editor.SelectAll() : editor.SelectAll(selectionFilter);
            if (selRes.Status == PromptStatus.OK && selRes.Value.Count > 0)
                idList = editor.Document.Database.FilterByGeometryType(selRes.Value?.GetObjectIds(), geometryType);
            selRes.Value?.Dispose();
            return idList;
        }

        /// <summary>
        /// get selection id, with options
        /// </summary>
        /// <param name="editor"></param>
        /// <param name="selectionOptions"></param>
        /// <param name="selectionFilter"></param>
        /// <param name="promptStatus"></param>
        /// <returns></returns>
        public static ObjectId GetSelectionId(this Editor editor, PromptSelectionOptions selectionOptions,
            SelectionFilter selectionFilter, out PromptStatus promptStatus)
        {
            var selId = ObjectId.Null;
            // Only the first id of a multi-object pick is kept. The options decide whether the
            // user can pick more than one.
            var selPrompt = selectionFilter != null ? editor.GetSelection(selectionOptions, selectionFilter) : editor.GetSelection(selectionOptions);
            promptStatus = selPrompt.Status;
            if (promptStatus == PromptStatus.OK && selPrompt.Value.Count > 0)
                selId = selPrompt.Value.GetObjectIds().FirstOrDefault();
            selPrompt.Value?.Dispose();
            return selId;
        }

        /// <summary>
        /// get selection ids, with options
        /// </summary>
        /// <param name="editor"></param>
        /// <param name="selectionOptions"></param>
        /// <param name="selectionFilter"></param>
        /// <param name="promptStatus"></param>
        /// <returns></returns>
        public static IEnumerable<ObjectId> GetSelectionIds(this Editor editor, PromptSelectionOptions selectionOptions,
            SelectionFilter selectionFilter, out PromptStatus promptStatus)
        {
            var selIds = Enumerable.Empty<ObjectId>();
            var selPrompt = selectionFilter != null ? editor.GetSelection(selectionOptions, selectionFilter) : editor.GetSelection(selectionOptions);
            promptStatus = selPrompt.Status;
            if (promptStatus == PromptStatus.OK && selPrompt.Value.Count > 0)
                selIds = selPrompt.Value.GetObjectIds();
            selPrompt.Value?.Dispose();
            return selIds;
        }

        /// <summary>
        /// get selection ids, with Schema feature
        /// </summary>
        /// <param name="editor"></param>
        /// <param name="schema"></param>
        /// <returns></returns>
        public static IEnumerable<ObjectId> GetSelectionIds(this Editor editor, IFeatureSchema schema)
        {
            // A null schema and an empty implied selection both return an empty list, never null.
            if (schema == null)
                return new List<ObjectId>();
            var selections = SelectImpliedIds(editor, out var promptStatus);
            if (!selections.Any())
                return new List<ObjectId>();
            // The result keeps only entities belonging to the schema's layer that are also
            // currently pick-first selected.
            return schema.GetEntityIds(Active.AfaDoc).Intersect(selections);
        }

        /// <summary>
        /// select within the super set, without Interactive mode, otherwise the
        /// spatial filter will be ignored by AutoCAD
        /// </summary>
        /// <param name="editor"></param>
        /// <param name="superSet">super set</param>
        /// <param name="promptStatus">prompt status</param>
        /// <returns></returns>
        /// this method is supposed to be used with CommandLineFilter together
        public static IEnumerable<ObjectId> SelectWithin(this Editor editor, IReadOnlyList<ObjectId> superSet, out PromptStatus promptStatus)
        {
            var result = Enumerable.Empty<ObjectId>();
            // An empty superset returns at once with None, without prompting the user.
            if (!superSet.Any())
            {
                promptStatus = PromptStatus.None;
                return result;
            }
            // The static _filterIds is read by ed_SelectionAdded during the prompt. This makes
            // SelectWithin non-reentrant: a nested call would replace the superset.
            _filterIds = superSet.ToList();

            //add event handler
            SelectionAddedEventHandler selectionAdded = ed_SelectionAdded;
            // The handler must be attached before GetSelection so every pick, window or crossing
            // passes through it.
            editor.SelectionAdded += selectionAdded;
            try //select with interceptor
            {
                var selPrompt = editor.GetSelection();
                promptStatus = selPrompt.Status;
                if (promptStatus == PromptStatus.OK && selPrompt.Value.Count > 0)
                {
                    // ToList copies the ids so they stay valid after the SelectionSet below is
                    // disposed.
                    result = selPrompt.Value.GetObjectIds().ToList(); //only for selecting within AutoCAD will return within
                }
                selPrompt.Value?.Dispose();
                return result;

            }
            catch (Exception ex)
            {
                ex.WriteExceptionDebugMessage();
                // Any exception is reported as an Error status rather than propagated, and the
                // result is empty.
                promptStatus = PromptStatus.Error;
                return Enumerable.Empty<ObjectId>();
            }
            finally //remove event handler
            {
                // The handler is always detached and the superset cleared, even on exception or
                // cancel. Otherwise later selections in this editor would stay restricted.
                editor.SelectionAdded -= selectionAdded;
                _filterIds = Enumerable.Empty<ObjectId>();
            }
        }

        /// <summary>
        /// select the implied ids in the editor
        /// </summary>
        /// <param name="editor">the editor instance which has implied selections</param>
        /// <param name="promptStatus">prompt status</param>
        /// <returns></returns>
        public static IEnumerable<ObjectId> SelectImpliedIds(this Editor editor, out PromptStatus promptStatus)
        {
            var result = Enumerable.Empty<ObjectId>();
            var selPrompt = editor.SelectImplied();
            promptStatus = selPrompt.Status;
            // Without a pick-first set, SelectImplied returns a non-OK status and the result is
            // empty.
            if (promptStatus == PromptStatus.OK && selPrompt.Value.Count > 0)
            {
                result = selPrompt.Value.GetObjectIds();
            }
            selPrompt.Value?.Dispose();
            return result;
        }

        /// <summary>
        /// get ids from editor, with respect to the Selection Filter and GeometryType while no selection exists
        /// use the implied selection
        /// </summary>
        /// <param name="editor">current editor</param>
        /// <param name="filter">the Selection Filter</param>
        /// <param name="geometryType">the GeometryType</param>
        /// <param name="promptStatus">returned prompt status</param>
        /// <returns>Geometry ObjectId enumerable</returns>
        public static IEnumerable<ObjectId> SelectImpliedIdsWithFilter(this Editor editor, SelectionFilter filter,
            GeometryType geometryType, out PromptStatus promptStatus)
        {
            var implied = editor.SelectImpliedIds(out promptStatus).ToArray();
            // With no filter, a failed status or an empty implied set, the raw implied ids are
            // returned unfiltered.
            if (filter == null || promptStatus != PromptStatus.OK || !implied.Any()) return implied;
            // This GetIds overload overwrites promptStatus with the SelectAll status. An implied
            // selection can therefore come back with a non-OK status if SelectAll finds nothing.
            var filtered = editor.GetIds(filter, geometryType, out promptStatus);
            // Intersect keeps the order of the filtered drawing-wide set, not the order of the
            // implied selection.
            return filtered.Intersect(implied);
        }

        /// <summary>
        /// update viewport table for saving the settings (“reset viewports” - -Vports2Vportrecords)
        /// </summary>
        /// <param name="doc"></param>
        public static void UpdateViewportTable(this Document doc)
        {
            // The native call runs inside an open transaction that is then committed. Its return
            // value is ignored.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                acedVports2VportTableRecords();
                tr.Commit();
            }
        }

        /// <summary>
        /// zoom toe extents with a scale factor
        /// </summary>
        /// <param name="ed">editor instance</param>
        /// <param name="pt">center point</param>
        /// <param name="scale">scale factor, starts from 1.0</param>
        public static void Zoom(this Editor ed, Point3d pt, double scale = 1.0)
        {
            using (var vpTableRecord = ed.GetCurrentView())
            {
                var matWorldToDc = Matrix3d.Rotation(-vpTableRecord.ViewTwist,
                                                     vpTableRecord.ViewDirection, vpTableRecord.Target) *
                                   Matrix3d.Displacement(vpTableRecord.Target - Point3d.Origin) *
                                   Matrix3d.PlaneToWorld(vpTableRecord.ViewDirection);
                // Same transform as CurrentWorldToDisplayMatrix, now combined with the UCS, so pt
                // is read as display/UCS coordinates.
                var matDcToWorld = matWorldToDc.Inverse();

                matDcToWorld *= ed.CurrentUserCoordinateSystem;

                //change the the local point into world coordinate
                var worldPt = pt.TransformBy(matDcToWorld);
                // Only X and Y are used. The view center is a 2D point and Z is dropped.
                vpTableRecord.CenterPoint = new Point2d(worldPt.X, worldPt.Y);

                //scale the extents
                vpTableRecord.Width *= scale;
                vpTableRecord.Height *= scale;
                ed.SetCurrentView(vpTableRecord);
            }
        }

        private static bool ContainsNan(this Point3d pt)
        {
            return double.IsNaN(pt.Y) || double.IsNaN(pt.X) || double.IsNaN(pt.Z);
        }

        private static bool ContainsNan(this Extents3d ext)
        {
            return ext.MinPoint.ContainsNan() || ext.MaxPoint.ContainsNan();
        }
        
        /// <summary>
        /// zoom toe extents with a scale factor
        /// </summary>
        /// <param name="ed">editor instance</param>
        /// <param name="ext">3D extents</param>
        /// <param name="scale">scale factor, starts from 1.0</param>
        public static void Zoom(this Editor ed, Extents3d ext, double scale = 1.0)
        {
            // NaN extents, as from an empty or uninitialised box, would corrupt the view, so
            // nothing is done.
            if (ed == null||ext.ContainsNan())
                return;

            using (var ctxView = ed.GetCurrentView())
            {
                var wd2eye = WorldToEye(ctxView);
                // Extents3d is a struct, so only this local copy is transformed. The extents are
                // converted into eye coordinates, where X/Y match the view plane.
                ext.TransformBy(wd2eye);
                // For example, eye extents from (0,0) to (100,50) with scale 1.2 give a view 120
                // by 60 centred at (50,25).
                ctxView.Width = scale * (ext.MaxPoint.X - ext.MinPoint.X);
                ctxView.Height = scale * (ext.MaxPoint.Y - ext.MinPoint.Y);
                var x = (ext.MaxPoint.X + ext.MinPoint.X) / 2.0;
                var y = (ext.MaxPoint.Y + ext.MinPoint.Y) / 2.0;
                ctxView.CenterPoint = new Point2d(x, y);
                ed.SetCurrentView(ctxView);
            }
        }
        
        /// <summary>
        /// zoom toe extents with a scale factor
        /// </summary>
        /// <param name="ed">editor instance</param>
        /// <param name="boundingBox">the bounding box</param>
        public static void Zoom(this Editor ed, BoundingBox boundingBox)
        {
            // The BoundingBox's own NaN check prevents a NaN conversion to extents. This zoom uses
            // scale 1.0.
            if (boundingBox == null || boundingBox.IsNan())
                return;
            Zoom(ed, boundingBox.ToExtents3D());
        }

        private static Matrix3d WorldToEye(AbstractViewTableRecord view)
        {
            // WorldToEye is the inverse order of the display transform: project onto the view
            // plane, move the target to the origin, then apply the twist.
            Matrix3d mat0 = Matrix3d.WorldToPlane(view.ViewDirection);

            Matrix3d mat1 = Matrix3d.Displacement(Point3d.Origin - view.Target);

            Matrix3d mat2 = Matrix3d.Rotation(view.ViewTwist, view.ViewDirection, view.Target);

            return mat0 * mat1 * mat2;
        }

        /// <summary>
        ///     filter object id for this is added into filter list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ed_SelectionAdded(object sender, SelectionAddedEventArgs e)
        {
            // Index i matches positions in AddedObjects because ids comes from that same set, and
            // removal is by index.
            var ids = e.AddedObjects.GetObjectIds();
            for (var i = 0; i < ids.Length; i++)
                if (!_filterIds.Contains(ids[i]))
                    e.Remove(i);
        }

        /// <summary>
        /// filtering object ids to be within the super set
        /// </summary>
        private static IEnumerable<ObjectId> _filterIds;
    }
}
