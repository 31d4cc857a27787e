/*
 * Bridges AutoCAD's own geolocation data and the plugin's map coordinate system. The read methods
 * go through GetGeoCoordinateSystem, which pulls the coordinate system string off the drawing's
 * GeoLocationData object and turns it into a GeoCoordinateSystem. GetWktFromGeoDataObject then
 * hands out its WKT and GetEPSGCodeFromGeoDataObject its EPSG code. UpdateMapFromGeoDataXml goes
 * the other way: it takes a coordinate system string and pushes its WKT into an AfaDocument. WKT
 * is passed on only after CoordinateSystem.IsValidWkt accepts it. Missing data ends in an early
 * return, null or -1.
 */
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace ArcGISForAutoCAD.CoordinateSystemCommands
{
    internal static class AutoCadCoordinateSystem
    {
        /// <summary>
        /// Assign the Coordinate system from the GeoLocationData object to the current document
        /// </summary>
        /// <param name="afaDoc"></param>
        /// <param name="csXml"></param>
        internal static void UpdateMapFromGeoDataXml(AfaDocument afaDoc, string csXml)
        {
            // Blank input leaves the document's current WKT unchanged.
            if (string.IsNullOrWhiteSpace(csXml))
            {
                return;
            }

            var geoCsObject = GeoCoordinateSystem.Create(csXml);
            var wkt = geoCsObject.WktRepresentation;

            // Invalid WKT is dropped without a message, so the map keeps its previous spatial
            // reference.
            if (!CoordinateSystem.IsValidWkt(wkt))
            {
                return;
            }

            afaDoc.UpdateWkt(wkt);
        }

        /// <summary>
        /// Get the Wkt of the AutoCAD's <see cref="GeoCoordinateSystem"/> from <see cref="GeoLocationData"/>
        /// of the current <see cref="Document"/>
        /// </summary>
        /// <returns></returns>
        internal static string GetWktFromGeoDataObject(AfaDocument afaDoc)
        {
            var geoDatumCoordSys = GetGeoCoordinateSystem(afaDoc);
            var wkt = geoDatumCoordSys?.WktRepresentation;

            // Null covers both a drawing with no readable coordinate system and WKT that fails
            // validation; only this method writes a failure message to the command line.
            if (string.IsNullOrEmpty(wkt) || !CoordinateSystem.IsValidWkt(wkt))
            {
                CommandLineMessageService.WriteMessage(Strings.CoordinateSystem_AcadImport_Failed);
                return null;
            }

            return wkt;
        }

        /// <summary>
        /// Get the EPSG Code of the AutoCAD's <see cref="GeoCoordinateSystem"/> from <see cref="GeoLocationData"/>
        /// of the current <see cref="Document"/>
        /// </summary>
        /// <returns></returns>
        internal static int GetEPSGCodeFromGeoDataObject(AfaDocument afaDoc)
        {
            var geoDatumCoordSys = GetGeoCoordinateSystem(afaDoc);

            // -1 means no coordinate system could be read, for example in a drawing without
            // geolocation data.
            return geoDatumCoordSys?.EPSGcode ?? -1;
        }

        /// <summary>
        /// Returns null if the database, the geolocation object id or the stored string is missing,
        /// or if any step throws.
        /// </summary>
        private static GeoCoordinateSystem GetGeoCoordinateSystem(AfaDocument afaDoc)
        {
            try
            {
                var doc = afaDoc.AcadDocument;

                if (doc.Database is null)
                {
                    return null;
                }

                var geoLoc = doc.Database.GeoDataObject;
                if (geoLoc == ObjectId.Null)
                {
                    return null;
                }

                string csString = null;
                if (geoLoc.IsValid)
                {
                    // The document is locked for reading around a short transaction, which is
                    // committed once the string has been copied out.
                    using (doc.LockDocument(DocumentLockMode.Read, null, null, false))
                    {
                        using var myT = doc.Database.TransactionManager.StartTransaction();

                        csString = ((GeoLocationData)myT.GetObject(geoLoc, OpenMode.ForRead)).CoordinateSystem;

                        myT.Commit();
                    }
                }

                if (string.IsNullOrWhiteSpace(csString))
                {
                    return null;
                }

                var geoDatumCoordSys = GeoCoordinateSystem.Create(csString);
                return geoDatumCoordSys;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
