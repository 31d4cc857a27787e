/*
 * Persists the plugin's per-drawing settings as Xrecords in the DWG's named objects dictionary
 * (NOD), one entry per key: ESRI_DOCVER, ESRI_PRJ, ESRI_EXTENT, ESRI_EXTENT_VISIBLE and
 * ESRI_MAPLAYERS. SaveSettings writes all of them under a single ProtectedAutoWrite lock, and each
 * write goes through AddToNod in its own transaction. On load, SetupMap applies the stored WKT,
 * extent and visibility to the AfaDocument, and LoadMapLayers hands the stored layer text to the
 * document so it can rebuild its layers. ReadFromNod is the lookup shared by all readers. The
 * readers catch exceptions and fall back to 0, null, empty or true.
 */
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Common;
using ArcGISForCad.Layers;
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace ArcGISForAutoCAD.Document
{
    internal static class DocumentDto
    {
        /// <summary>
        /// Read the plugin data saved of the DWG database on the current session
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public static double ReadDocumentVersion(AfaDocument document)
        {
            // 0 means no version could be read; ReadAfaDocumentVersion returns the same for a
            // missing record.
            if (document?.AcadDocument?.Database is null)
            {
                return 0;
            }

            return ReadAfaDocumentVersion(document.AcadDocument.Database);
        }

        /// <summary>
        /// Read the plugin data saved on DWG database
        /// and apply it to current AfaDocument
        /// </summary>
        /// <param name="document"></param>
        public static void SetupMap(AfaDocument document)
        {
            if (document?.AcadDocument?.Database is null)
            {
                return;
            }

            // ReadWkt gives empty for a missing record and null after a read failure;
            // IsNullOrEmpty treats both alike before the session default is taken.
            var wkt = ReadWkt(document.AcadDocument.Database);
            if (string.IsNullOrEmpty(wkt))
            {
                wkt = AfaApplication.CurrentSession.DefaultWkt;
            }

            var extents = ReadExtent(document.AcadDocument.Database);
            // A default extent is supplied only when a WKT exists, so whenever the block below
            // runs both the spatial reference and the project area are set; with no stored extent
            // and no WKT, neither is touched.
            if (extents == null && !string.IsNullOrEmpty(wkt))
            {
                extents = BoundingBox.DefaultBoundingBox;
            }

            if (extents != null)
            {
                document.Map.SetSpatialReference(wkt);
                document.Map.SetProjectArea(extents);
            }

            // Visibility is read even when no extent was applied, and a missing record reads as
            // visible.
            document.IsProjectAreaVisible = ReadExtentVisible(document.AcadDocument.Database);
            // Only the visible state triggers ShowProjectArea; the hidden state is just kept on
            // the flag.
            if (document.IsProjectAreaVisible)
            {
                document.ShowProjectArea(document.IsProjectAreaVisible);
            }
        }

        /// <summary>
        /// Read the plugin map data from DWG Database and
        /// load layers to AfaDocument
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public static async Task<bool> LoadMapLayers(AfaDocument document)
        {
            // ReadMap yields null when the ESRI_MAPLAYERS record is absent or unreadable, and that
            // null is passed to LoadLayersFromSettings as is. True is returned once loading
            // finishes, and exceptions from loading propagate.
            var jsonLayers = ReadMap(document.AcadDocument.Database);
            await document.LoadLayersFromSettings(jsonLayers);

            return true;
        }

        /// <summary>
        /// Read the document version from NOD
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public static double ReadAfaDocumentVersion(Database db)
        {
            if (db is null)
            {
                return 0;
            }

            try
            {
                var item = ReadFromNod(db, "ESRI_DOCVER");
                var nod = item?.Data;
                if (nod is null)
                {
                    return 0;
                }

                // Only the first value of the record is used. If it is not a boxed double, for
                // example an Int16, the as-cast gives null and the result is 0.
                return (nod.AsArray().First().Value as double?) ?? 0;
            }
            catch (Exception)
            {
                // ignored
            }

            return 0;
        }

        /// <summary>
        /// Read the wkt from NOD
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public static string ReadWkt(Database db)
        {
            if (db is null)
            {
                return string.Empty;
            }

            try
            {
                var item = ReadFromNod(db, "ESRI_PRJ");
                var nod = item?.Data;
                if (nod is null)
                {
                    return string.Empty;
                }

                // The first buffer value is read as text, matching the single DxfCode.Text value
                // that WriteWkt stores.
                return nod.AsArray().First().Value.ToString();
            }
            catch (Exception)
            {
                // ignored
            }

            // Null is returned only after an exception, unlike the empty string returned for a
            // missing database or record.
            return null;
        }

        internal static void SaveSettings(AfaDocument document)
        {
            if (document is null)
            {
                return;
            }

            if (document.AcadDocument is null)
            {
                return;
            }

            // The ProtectedAutoWrite lock covers all five writes, while each write still opens and
            // commits its own transaction.
            using (document.AcadDocument.LockDocument(DocumentLockMode.ProtectedAutoWrite, null, null, false))
            {
                // An empty map WKT deletes the ESRI_PRJ entry, so the next SetupMap falls back to
                // the session default instead of reading an older projection.
                if (string.IsNullOrEmpty(document.Map.Wkt))
                {
                    RemoveWkt(document.AcadDocument.Database);
                }
                else
                {
                    WriteWkt(document.AcadDocument.Database, document.Map.Wkt);
                }

                // Stamps the drawing with the current session version, which
                // ReadAfaDocumentVersion returns on the next load.
                WriteDocVersion(document.AcadDocument.Database, AfaDocument.CurrentSessionDocVersion);
                WriteExtent(document.AcadDocument.Database, document.ProjectArea);
                WriteExtentVisible(document.AcadDocument.Database, document.IsProjectAreaVisible);
                WriteMap(document.AcadDocument.Database, document.MapSettings);
            }
        }

        /// <summary>
        /// Add <see cref="Xrecord"/> to NOD
        /// </summary>
        /// <param name="db"></param>
        /// <param name="key"></param>
        /// <param name="xRecord"></param>
        /// <returns></returns>
        private static bool AddToNod(Database db, string key, Xrecord xRecord)
        {
            // Any missing argument returns false without touching the database; otherwise the
            // write is committed and true is returned.
            if (db is null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            if (xRecord is null)
            {
                return false;
            }

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dic = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite, false);
                // SetAt stores the record under the key and replaces any entry already held there,
                // so saving again overwrites the entry rather than adding a second one.
                dic.SetAt(key, xRecord, tr);
                tr.Commit();
            }

            return true;
        }

        /// <summary>
        /// Read the extension from NOD
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        private static BoundingBox ReadExtent(Database db)
        {
            if (db is null)
            {
                return null;
            }

            try
            {
                var xRec = ReadFromNod(db, "ESRI_EXTENT");
                // Null when the record is missing; ToBoundingBox turns the record's data into a
                // box, and an exception from it also yields null.
                return xRec?.ToBoundingBox();
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Read extent visibility from NOD
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        private static bool ReadExtentVisible(Database db)
        {
            if (db is null)
            {
                return false;
            }

            try
            {
                var item = ReadFromNod(db, "ESRI_EXTENT_VISIBLE");
                var nod = item?.Data;
                if (nod is null)
                {
                    // A missing record means visible, the same default returned after an
                    // exception.
                    return true;
                }

                // Visible only if the first value equals Int16 -1, as WriteExtentVisible stores
                // it; 0, or -1 held as any other numeric type, reads as hidden.
                return nod.AsArray().First().Value.Equals(Convert.ToInt16(-1));
            }
            catch (Exception)
            {
                // ignored
            }

            return true; //Default Visible
        }

        /// <summary>
        /// Looks the key up in the NOD inside a read transaction and returns the opened Xrecord, or
        /// null when it is absent; callers read its Data after this transaction has been committed.
        /// </summary>
        private static Xrecord ReadFromNod(Database db, string key)
        {
            Xrecord xRecord = null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dic = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead, false);
                if (dic.Contains(key))
                {
                    xRecord = (Xrecord)tr.GetObject(dic.GetAt(key), OpenMode.ForRead);
                }
                tr.Commit();
            }

            return xRecord;
        }

        /// <summary>
        /// Read the map from NOD
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        private static string ReadMap(Database db)
        {
            // There is no database null check here: a null database makes ReadFromNod throw, and
            // the catch turns that into null, just like a missing record.
            try
            {
                var item = ReadFromNod(db, "ESRI_MAPLAYERS");
                var nod = item?.Data;
                if (nod is null)
                {
                    return null;
                }

                return nod.AsArray().First().Value.ToString();
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        private static void RemoveWkt(Database db)
        {
            if (db is null)
            {
                return;
            }

            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var dic = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite, false);
                    // Returning here still runs the finally block, so the transaction is committed
                    // on this path too.
                    if (!dic.Contains("ESRI_PRJ"))
                    {
                        return;
                    }

                    var xRecord = dic.GetAt("ESRI_PRJ");
                    if (xRecord.IsValid)
                    {
                        // The entry is removed by its ObjectId, which was looked up under the
                        // ESRI_PRJ key.
                        dic.Remove(xRecord);
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
                finally
                {
                    // The commit runs on every path, including after an exception that was caught
                    // and ignored.
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Write the document version to NOD
        /// </summary>
        /// <param name="db"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        private static bool WriteDocVersion(Database db, double version)
        {
            try
            {
                if (db is null)
                {
                    return false;
                }

                var nod = new ResultBuffer();
                // The version is stored as a single DxfCode.Real value, the boxed double that
                // ReadAfaDocumentVersion's cast expects.
                nod.Add(DxfCode.Real, version);

                var xRecord = new Xrecord { Data = nod };
                var success = AddToNod(db, "ESRI_DOCVER", xRecord);
                return success;
            }
            catch (Exception)
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Write the extension to NOD
        /// </summary>
        /// <param name="db"></param>
        /// <param name="extents"></param>
        /// <returns></returns>
        private static bool WriteExtent(Database db, BoundingBox extents)
        {
            try
            {
                if (db is null)
                {
                    return false;
                }

                // A null extent writes nothing and returns false, leaving any earlier ESRI_EXTENT
                // record in place.
                return extents != null && AddToNod(db, "ESRI_EXTENT", extents.ToXRecord());
            }
            catch (Exception)
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Write extent visibility to NOD
        /// </summary>
        /// <param name="db"></param>
        /// <param name="isVisible"></param>
        /// <returns></returns>
        private static bool WriteExtentVisible(Database db, bool isVisible)
        {
            try
            {
                if (db is null)
                {
                    return false;
                }

                // Visible is stored as Int16 -1 and hidden as Int16 0, the encoding that
                // ReadExtentVisible compares against.
                var visibility = Convert.ToInt16(0);
                if (isVisible)
                {
                    visibility = Convert.ToInt16(-1);
                }

                var nod = new ResultBuffer();
                nod.Add(DxfCode.Int16, visibility);

                var xRecord = new Xrecord { Data = nod };
                var success = AddToNod(db, "ESRI_EXTENT_VISIBLE", xRecord);
                return success;
            }
            catch (Exception)
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Write the map to NOD
        /// </summary>
        /// <param name="db"></param>
        /// <param name="mapSettings"></param>
        /// <returns></returns>
        private static bool WriteMap(Database db, string mapSettings)
        {
            try
            {
                if (db is null)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(mapSettings))
                {
                    // Empty settings skip the write and report success, so an existing
                    // ESRI_MAPLAYERS record is kept.
                    return true;
                }

                var nod = new ResultBuffer();
                nod.Add(DxfCode.Text, mapSettings);

                var xRecord = new Xrecord { Data = nod };
                var success = AddToNod(db, "ESRI_MAPLAYERS", xRecord);
                return success;
            }
            catch (Exception)
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Write the wkt to NOD
        /// </summary>
        /// <param name="db"></param>
        /// <param name="wkt"></param>
        /// <returns></returns>
        private static bool WriteWkt(Database db, string wkt)
        {
            try
            {
                if (db is null)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(wkt))
                {
                    // Empty WKT reports success without writing anything; SaveSettings sends that
                    // case to RemoveWkt instead.
                    return true;
                }

                var nod = new ResultBuffer();
                nod.Add(DxfCode.Text, wkt);

                var xRecord = new Xrecord { Data = nod };
                var success = AddToNod(db, "ESRI_PRJ", xRecord);
                return success;
            }
            catch (Exception)
            {
                // ignored
            }

            return false;
        }
    }
}
