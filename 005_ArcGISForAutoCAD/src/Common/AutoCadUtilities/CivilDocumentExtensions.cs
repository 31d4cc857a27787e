/*
 * Creates and looks up Civil 3D point groups and point styles through a CivilDocument, reading
 * objects through the caller's transaction. A new point group gets a standard query that matches
 * raw descriptions starting with a given prefix. FindPointGroupByDescriptionPrefix finds such a
 * group again by comparing query text. Every lookup returns ObjectId.Null when nothing matches.
 */
using ArcGISForCad.Common;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    public static class CivilDocumentExtensions
    {
        internal static ObjectId CreatePointGroup(this CivilDocument document, string pointGroupName, string descriptor, Transaction transaction)
        {
            // The group is added first and is then opened for write so that its query can be set.
            // If the opened object is not a PointGroup, the method returns ObjectId.Null.
            var objectId = document.PointGroups.Add(pointGroupName);
            if (objectId.GetObject(OpenMode.ForWrite) is not PointGroup pg)
            {
                return ObjectId.Null;
            }

            pg.SetQuery(BuildGroupQuery(descriptor));
            return pg.ObjectId;
        }

        internal static ObjectId FindPointGroupByName(this CivilDocument document, ArcGISForCad.Common.InsensitiveComparisonString name,
                                                      Transaction transaction)
        {
            if (document.PointGroups.Contains(name))
            {
                return document.PointGroups[name];
            }

            foreach (ObjectId id in document.PointGroups)
            {
                if (!id.IsGood())
                {
                    continue;
                }

                if (transaction.GetObject(id, OpenMode.ForRead) is not PointGroup ptGrp)
                {
                    continue;
                }

                if (name.Equals(ptGrp.Name))
                {
                    return ptGrp.ObjectId;
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Returns the first point group whose standard query text equals
        /// "(RawDescription='&lt;prefix&gt;*')", ignoring case. For the prefix "MH" that text is
        /// "(RawDescription='MH*')". A query that differs in any clause or spacing does not match.
        /// </summary>
        internal static ObjectId FindPointGroupByDescriptionPrefix(this CivilDocument document, ArcGISForCad.Common.InsensitiveComparisonString descriptionPrefix, Transaction transaction)
        {
            foreach (ObjectId id in document.PointGroups)
            {
                if (!id.IsGood())
                {
                    continue;
                }

                if (transaction.GetObject(id, OpenMode.ForRead) is not PointGroup ptGrp)
                {
                    continue;
                }

                // Groups without a standard query are skipped and the search goes on to later
                // groups.
                if (ptGrp.GetQuery() is not StandardPointGroupQuery standardQry)
                {
                    continue;
                }

                var queryStr = "(RawDescription='" + descriptionPrefix + "*')";
                if (standardQry.QueryString.Equals(queryStr, StringComparison.OrdinalIgnoreCase))
                {
                    return ptGrp.ObjectId;
                }
            }

            return ObjectId.Null;
        }

        public static ObjectId FindPointStyle(this CivilDocument document, ArcGISForCad.Common.InsensitiveComparisonString name, Transaction transaction)
        {
            // Null, empty or whitespace-only names return ObjectId.Null without scanning the
            // styles.
            if (string.IsNullOrWhiteSpace(name))
            {
                return ObjectId.Null;
            }

            // Scans point styles in collection order and returns the first whose name matches. Ids
            // that do not open as a PointStyle are skipped.
            foreach (ObjectId id in document.Styles.PointStyles)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is not PointStyle ptSty)
                {
                    continue;
                }

                if (name.Equals(ptSty.Name))
                {
                    return ptSty.ObjectId;
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Appends "*" to the prefix, so "MH" includes every point whose raw description begins
        /// with "MH".
        /// </summary>
        private static PointGroupQuery BuildGroupQuery(string descriptionPrefix)
        {
            return new StandardPointGroupQuery
            {
                IncludeRawDescriptions = descriptionPrefix + "*"
            };
        }
    }
}
