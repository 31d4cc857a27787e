/*
 * Finds, selects and measures entities in the active AutoCAD drawing. The three TypedValue arrays
 * are selection-filter clauses that QueryEntities appends to a filter expression fetched for a
 * layer name, then resolves through the active editor. GetEntityExtents runs the same layer
 * expressions without type clauses and unions the extents of the results inside one transaction.
 * GetBlockReferenceInnerEntities reads through the caller's transaction and recursively turns a
 * block reference's contents into transformed curve copies, with SupportedLineTypes deciding which
 * entities qualify. SelectEntities hands ids to the editor's selection.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IndoorsForAutoCAD.Common
{
    public static class EntityUtils
    {
        /// <summary>
        /// Filter for line-like entities: the leading NOT drops entities whose DXF group 67 value
        /// is 1 (paper space), then the OR accepts the listed classes or any *POLYLINE whose
        /// group-70 flags share no bit with 0x70 (16+32+64=112), so flags 8 passes while flags 16
        /// or 64 fails. The * wildcard lets both POLYLINE and LWPOLYLINE match. Operators close in
        /// reverse order of opening, and an unbalanced edit breaks the filter.
        /// </summary>
        public static readonly TypedValue[] PolylineTypeQuery = new[] { new TypedValue((int)DxfCode.Operator, "<and"),
                                                                            new TypedValue((int)DxfCode.Operator, "<NOT"),
                                                                            new TypedValue((int)DxfCode.ViewportVisibility, "1"),
                                                                            new TypedValue((int)DxfCode.Operator, "NOT>"),
                                                                            new TypedValue((int)DxfCode.Operator, "<or"),
                                                                            new TypedValue((int)DxfCode.Start, RXClass.GetClass(typeof(Arc)).DxfName),
                                                                            new TypedValue((int)DxfCode.Start, RXClass.GetClass(typeof(Circle)).DxfName),
                                                                            new TypedValue((int)DxfCode.Start, RXClass.GetClass(typeof(Ellipse)).DxfName),
                                                                            new TypedValue((int)DxfCode.Start, RXClass.GetClass(typeof(Line)).DxfName),
                                                                            new TypedValue((int)DxfCode.Start, RXClass.GetClass(typeof(Mline)).DxfName),
                                                                            new TypedValue((int)DxfCode.Start, RXClass.GetClass(typeof(Spline)).DxfName),
                                                                            new TypedValue((int)DxfCode.Start, RXClass.GetClass(typeof(Face)).DxfName),
                                                                            new TypedValue((int)DxfCode.Start, RXClass.GetClass(typeof(BlockReference)).DxfName),
                                                                            new TypedValue((int)DxfCode.Operator, "<and"),
                                                                            new TypedValue((int)DxfCode.Start, "*POLYLINE"),
                                                                            new TypedValue((int)DxfCode.Operator, "<NOT"),
                                                                            new TypedValue((int)DxfCode.Operator, "&"),
                                                                            new TypedValue((int)DxfCode.Int16, 0x0010 + 0x0020 + 0x0040),
                                                                            new TypedValue((int)DxfCode.Operator, "NOT>"),
                                                                            new TypedValue((int)DxfCode.Operator, "and>"),
                                                                            new TypedValue((int)DxfCode.Operator, "or>"),
                                                                            new TypedValue((int)DxfCode.Operator, "and>")
                                                                          };
        /// <summary>
        /// Same paper-space exclusion, accepting only single-line text, multiline text and block
        /// references.
        /// </summary>
        public static readonly TypedValue[] AnnotationTypeQuery = new[] { new TypedValue((int)DxfCode.Operator, "<and"),
                                                                          new TypedValue((int)DxfCode.Operator, "<NOT"),
                                                                          new TypedValue((int)DxfCode.ViewportVisibility, "1"),
                                                                          new TypedValue((int)DxfCode.Operator, "NOT>"),
                                                                          new TypedValue((int)DxfCode.Operator, "<or"),
                                                                          new TypedValue((int)DxfCode.Start, RXClass.GetClass(typeof(DBText)).DxfName),
                                                                          new TypedValue((int)DxfCode.Start, RXClass.GetClass(typeof(MText)).DxfName),
                                                                          new TypedValue((int)DxfCode.Start, RXClass.GetClass(typeof(BlockReference)).DxfName),
                                                                          new TypedValue((int)DxfCode.Operator, "or>"),
                                                                          new TypedValue((int)DxfCode.Operator, "and>")
                                                                        };

        /// <summary>
        /// Same paper-space exclusion with a one-item OR, so it has the same shape as the other
        /// queries when passed as queryType.
        /// </summary>
        public static readonly TypedValue[] BlockReferenceTypeQuery = new[] { new TypedValue((int)DxfCode.Operator, "<and"),
                                                                              new TypedValue((int)DxfCode.Operator, "<NOT"),
                                                                              new TypedValue((int)DxfCode.ViewportVisibility, "1"),
                                                                              new TypedValue((int)DxfCode.Operator, "NOT>"),
                                                                              new TypedValue((int)DxfCode.Operator, "<or"),
                                                                              new TypedValue((int)DxfCode.Start, RXClass.GetClass(typeof(BlockReference)).DxfName),
                                                                              new TypedValue((int)DxfCode.Operator, "or>"),
                                                                              new TypedValue((int)DxfCode.Operator, "and>")
                                                                            };

        /// <summary>
        /// Classes kept by GetBlockReferenceInnerEntities, matched there by exact RXClass equality,
        /// so a Circle or Ellipse inside a block is not returned even though PolylineTypeQuery
        /// selects them at top level. The list is public and mutable, so changing it changes that
        /// method for every caller.
        /// </summary>
        public static List<RXClass> SupportedLineTypes = new List<RXClass> { RXClass.GetClass( typeof( Polyline ) ),
                                                                             RXClass.GetClass( typeof( Polyline2d ) ),
                                                                             RXClass.GetClass( typeof( Polyline3d ) ),
                                                                             RXClass.GetClass( typeof( Line ) ),
                                                                             RXClass.GetClass( typeof( Arc ) ),
                                                                             RXClass.GetClass( typeof( Spline ) ),
                                                                             RXClass.GetClass( typeof( BlockReference ) )
                                                                             };

        /// <summary>
        /// Returns ids in the active document matching the layer's filter expression followed by
        /// the queryType clauses; a selection filter ANDs its top-level items, so both parts must
        /// hold. Needs an active document, and the returned list is new and empty when nothing
        /// matches.
        /// </summary>
        public static List<ObjectId> QueryEntities(string layerName, TypedValue[] queryType)
        {
            List<ObjectId> items = new List<ObjectId>();
            SelectionFilter filter = new SelectionFilter(ArcGISForAutoCADAPIFactory.Instance.GetFilterExpression(layerName).ToResultBuffer().AddRange(queryType).AsArray());
            IEnumerable<ObjectId> results = Application.DocumentManager.MdiActiveDocument.Editor.GetIds(filter);
            if (results.Any())
            {
                items.AddRange(results);
            }
            return items;
        }

        /// <summary>
        /// Tries the internal Utils.SelectObjects first and, only when it returns false, sets the
        /// ids as the editor's implied (pickfirst) selection. The transaction makes no changes;
        /// committing just closes it.
        /// </summary>
        public static void SelectEntities(this ObjectId[] objectIds)
        {
            Editor editor = Application.DocumentManager.MdiActiveDocument.Editor;
            using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                if (Autodesk.AutoCAD.Internal.Utils.SelectObjects(objectIds) == false)
                {
                    editor.SetImpliedSelection(objectIds.ToArray());
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Builds one 2D box around every bounded entity matched by each non-blank layer's filter
        /// expression, with no type clauses, so any entity class counts. Example: extents
        /// (0,0)-(10,5) and (-2,3)-(4,8) give (-2,0)-(10,8). If nothing bounded is found, the
        /// starting values reach the Extents2d constructor unchanged, with minimum above maximum.
        /// </summary>
        public static Extents2d GetEntityExtents(List<string> layerNames)
        {
            // Each bound starts at the opposite extreme so the first extent compared replaces it.
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            Active.Document.UsingTransaction(tr =>
            {
                foreach (var layerName in layerNames)
                {
                    if (string.IsNullOrWhiteSpace(layerName))
                    {
                        continue;
                    }

                    SelectionFilter filter = new SelectionFilter(ArcGISForAutoCADAPIFactory.Instance.GetFilterExpression(layerName).ToResultBuffer().AsArray());
                    IEnumerable<ObjectId> results = Application.DocumentManager.MdiActiveDocument.Editor.GetIds(filter);
                    // An entity matched under two layer names is visited twice, which min/max
                    // comparison makes harmless.
                    foreach (var resultObjectId in results)
                    {
                        Entity entity = tr.GetObjectAs<Entity>(resultObjectId);
                        if (entity == null)
                        {
                            continue;
                        }

                        // Entities with no bounds are skipped before GeometricExtents is read.
                        if (entity.Bounds.HasValue)
                        {
                            var extents = entity.GeometricExtents;
                            if (extents.MinPoint.X < minX)
                            {
                                minX = extents.MinPoint.X;
                            }
                            if (extents.MinPoint.Y < minY)
                            {
                                minY = extents.MinPoint.Y;
                            }
                            if (extents.MaxPoint.X > maxX)
                            {
                                maxX = extents.MaxPoint.X;
                            }
                            if (extents.MaxPoint.Y > maxY)
                            {
                                maxY = extents.MaxPoint.Y;
                            }
                        }
                    }
                }
            });
            return new Extents2d(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Each supported, visible, non-degenerate entity of the referenced definition is cloned,
        /// moved by this reference's BlockTransform and keyed by a new OIDWrapper; nested
        /// references recurse. The clones are not in the database, and the caller's transaction is
        /// only read through, never committed here. A null reference or missing definition yields
        /// an empty dictionary.
        /// </summary>
        public static Dictionary<OIDWrapper, Curve> GetBlockReferenceInnerEntities(this BlockReference blockReference, Transaction transaction)
        {
            Dictionary<OIDWrapper, Curve> result = new Dictionary<OIDWrapper, Curve>();
            if (blockReference == null)
            {
                return result;
            }
            BlockTableRecord btr = transaction.GetObjectAs<BlockTableRecord>(blockReference.BlockTableRecord);
            if (btr == null)
            {
                return result;
            }
            
            // The catch below skips a failing entity without ending the loop; if GetObjectAs
            // returns null, GetType throws and lands there too.
            foreach (ObjectId id in btr)
            {
                try
                {
                    Entity entity = transaction.GetObjectAs<Entity>(id);
                    // Exact class match, so subclasses of a listed class are not accepted.
                    if (SupportedLineTypes.Any(obj => obj == RXClass.GetClass(entity.GetType())))
                    {
                        if (entity is BlockReference)
                        {
                            // Each nested call transforms its curves only by the nested insert's
                            // own transform. The outer transform is then applied to them here.
                            foreach (var item in GetBlockReferenceInnerEntities(entity as BlockReference, transaction))
                            {
                                item.Value.TransformBy(blockReference.BlockTransform);
                                // Guards Add, which throws on an existing key; the curve was
                                // already transformed before this check either way.
                                if (result.ContainsKey(item.Key) == false)
                                {
                                    result.Add(item.Key, item.Value);
                                }
                            }
                        }
                        else
                        {
                            // Hidden entities are skipped here, while a hidden nested block
                            // reference is still expanded because that branch has no visibility
                            // check.
                            if (entity.Visible == false)
                            {
                                continue;
                            }
                            // Clone leaves the definition untouched, so the transform below moves
                            // only this copy.
                            Curve? innerLine = entity.Clone() as Curve;
                            if (innerLine is Line && (innerLine as Line).StartPoint.ArePointsEqual((innerLine as Line).EndPoint))
                            {
                                // skip points (non-lines)
                                continue;
                            }

                            // Every remaining supported class derives from Curve, so this check
                            // only guards the cast.
                            if (innerLine != null)
                            {
                                innerLine.TransformBy(blockReference.BlockTransform);
                                // The key holds a fresh GUID string, the inner entity's id and the
                                // layer of the reference being expanded; for nested blocks that is
                                // the innermost reference's layer, since the key is built in the
                                // nested call.
                                result.Add(new OIDWrapper(Guid.NewGuid().ToString(), id, null, false, blockReference.Layer, true), innerLine);
                            }
                        }
                    }
                }
                catch (System.Exception)
                {
                    // Skip this iteration
                    continue;
                }
            }

            return result;
        }
    }
}
