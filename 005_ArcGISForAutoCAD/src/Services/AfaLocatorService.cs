/*
 * Shows a geocode result in the active AutoCAD drawing and clears it again. A lazily created
 * singleton exposes two delegates: one draws a red transient marker at the result point and
 * re-centres the view on it, and the other erases the markers. The circle, line and text of each
 * marker are stored in the document's LocationMarkers list so ClearMarkers can later erase and
 * dispose them. Drawing a marker subscribes a CommandWillStart handler, so a later REGEN-type
 * command clears the markers and removes that handler.
 */
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Locators;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Services;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using System;

namespace ArcGISForAutoCAD.Services
{
    internal class AfaLocatorService : ILocatorService
    {
        #region Properties
        /// <summary>
        /// Passed to every AddTransient and EraseTransient call in this class; it is never filled.
        /// </summary>
        static readonly IntegerCollection IntCollection = new IntegerCollection();

        /// <summary>
        /// ExecutionAndPublication makes sure only one instance is built, even if several threads
        /// read Instance for the first time at once.
        /// </summary>
        private static readonly Lazy<AfaLocatorService> LazyInstance = new Lazy<AfaLocatorService>(System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static AfaLocatorService Instance => LazyInstance.Value;

        public Action<AfcDocument, AfcGeocodeResult> HighlightResult => _highlightResult;

        public Action<AfcDocument> ClearResult => ClearMarkers;
        #endregion properties

        #region procedures

        private static void _highlightResult(AfcDocument doc, AfcGeocodeResult selectedResult)
        {
            // A missing coordinate system only produces a status message; execution continues and
            // the marker is still drawn and reported.
            if (string.IsNullOrWhiteSpace(Common.Active.AfaDoc.Map.Wkt))
            {
                CommandLineMessageService.WriteMessageWithStatusBar(Strings.CoordinateSystemSelectorFactory_No_coordinate_system_set);
            }

            var bestResult = new Point3d(selectedResult.DisplayPoint.X, selectedResult.DisplayPoint.Y, selectedResult.DisplayPoint.Z);
            ZoomAndCreateMarker(doc as AfaDocument, bestResult, selectedResult.Label);

            // The report is written after the view change, and the datum warning follows it
            // whenever the map has any datum transformations.
            CommandLineMessageService.WriteMessage(string.Format(Strings.Locate_ResultReport, selectedResult.Label, selectedResult.DisplayPoint.X, selectedResult.DisplayPoint.Y, selectedResult.DisplayPoint.Z));
            if (doc.Map.DatumTransformationCollection.HasDatumTransformations)
                CommandLineMessageService.WriteMessage(Strings.DatumTransformation_SupportWarning);
        }

        /// <summary>
        /// Calculates the size of the results marker.
        /// </summary>
        /// <param name="afaDoc">The ArcGIS for AutoCAD document</param>
        private static double CalculateSize(AfaDocument afaDoc)
        {
            // Example: a world bounding box 3,000,000 units tall gives 3,000,000 * 0.00001 = 30,
            // which ZoomAndCreateMarker uses as the view width and height.
            double sizeFactor = 0.00001; // This represents 1 / 100000  (1/E5) 
            var abRect = BoundingBox.GenerateWorldBoundingBox(afaDoc.Map);

            return abRect.Height * sizeFactor;
        }

        private static void ClearMarkers(AfcDocument doc)
        {
            var afaDoc = doc as AfaDocument;
            if (afaDoc == null) return;

            try
            {
                foreach (var marker in afaDoc.LocationMarkers)
                {
                    // Each entity is removed from transient display before it is disposed; if one
                    // throws, the rest stay in the list, because Clear is skipped and the
                    // exception is only logged.
                    TransientManager.CurrentTransientManager.EraseTransient(marker, IntCollection);
                    marker.Dispose();
                }
                afaDoc.LocationMarkers.Clear();
            }
            catch (Exception e)
            {
                CommandLineMessageService.WriteExceptionDebugMessage(e);
            }
        }

        private static void doc_CommandWillStart(object sender, CommandEventArgs e)
        {
            var doc = sender as Autodesk.AutoCAD.ApplicationServices.Document;
            if (doc == null) return;
            // Contains matches any global command name holding REGEN, so REGENALL also clears the
            // markers.
            if (!e.GlobalCommandName.Contains(@"REGEN")) return; // regen is the only command that should clear the markers
            var afaDoc = doc.UserData["ESRI_DocData"] as AfaDocument;
            if (afaDoc == null) return;
            ClearMarkers(afaDoc);
            var acadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // After clearing, the handler removes itself from the active document's
            // CommandWillStart event.
            acadDoc.CommandWillStart -= doc_CommandWillStart;
        }

        /// <summary>
        /// Creates a temporary red marker with a label at the given point.
        /// </summary>
        private static void DrawTemporaryMarker(AfaDocument afaDoc, Point3d centerPoint, string textLabel, double length)
        {
            var doc = afaDoc.AcadDocument;
            // Label circles and lines
            Point3d labelPoint = new Point3d(centerPoint.X + length / 2.0, centerPoint.Y + length / 2, centerPoint.Z);

            // Circle
            var circle = new Circle(centerPoint, Vector3d.ZAxis, length)
            {
                ColorIndex = 1
            };

            // Line
            var line = new Line(centerPoint, labelPoint)
            {
                ColorIndex = 1
            };

            // Text
            var txt = new DBText()
            {
                Position = labelPoint,
                Height = length / 2,
                TextString = textLabel,
                ColorIndex = 1
            };

            // All three entities are drawn topmost so the marker stays visible over the drawing's
            // own graphics.
            TransientManager.CurrentTransientManager.AddTransient(circle,
                                                                  TransientDrawingMode.DirectTopmost, 128, IntCollection);

            TransientManager.CurrentTransientManager.AddTransient(line,
                                                                  TransientDrawingMode.DirectTopmost, 128, IntCollection);

            TransientManager.CurrentTransientManager.AddTransient(txt,
                                                                  TransientDrawingMode.DirectTopmost, 128, IntCollection);

            afaDoc.LocationMarkers.Add(circle);
            afaDoc.LocationMarkers.Add(line);
            afaDoc.LocationMarkers.Add(txt);

            // Subscribing here lets the next REGEN command remove these markers.
            doc.CommandWillStart += doc_CommandWillStart;
        }

        private static void ZoomAndCreateMarker(AfaDocument afaDoc, Point3d pt, string label)
        {
            double newViewSize = CalculateSize(afaDoc);
            // Continuing the size example, a view size of 30 gives length 1: circle radius 1, text
            // height 0.5.
            DrawTemporaryMarker(afaDoc, pt, label, newViewSize / 30.0); // This represents a scale factor

            var ed = afaDoc.AcadDocument.Editor;

            // Translate screen to world coords
            using (var view = ed.GetCurrentView())
            {
                // This builds the display-to-world matrix from the view's twist, target and
                // direction.
                Matrix3d currentView = Matrix3d.Rotation(-view.ViewTwist,
                                                         view.ViewDirection,
                                                         view.Target)
                                       * Matrix3d.Displacement(view.Target - Point3d.Origin)
                                       * Matrix3d.PlaneToWorld(view.ViewDirection);

                // Inverting it and multiplying by the UCS matrix maps the UCS point pt into
                // display coordinates, whose X and Y become the new view centre.
                currentView = currentView.Inverse() * ed.CurrentUserCoordinateSystem;

                Point3d newCenter = pt.TransformBy(currentView);
                view.CenterPoint = new Point2d(newCenter.X, newCenter.Y);
                // Width and height are both set to the computed size, so the view is square around
                // the point.
                view.Width = newViewSize;
                view.Height = newViewSize;
                ed.SetCurrentView(view);
            }
        }
        #endregion procedures
    }
}
