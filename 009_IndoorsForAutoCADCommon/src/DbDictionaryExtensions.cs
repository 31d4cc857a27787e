/*
 * Helpers that store a new object into an AutoCAD DBDictionary within a transaction, and that copy
 * a dictionary's entries into in-memory maps keyed by InsensitiveComparisonString, either as
 * object ids or as opened Xrecords.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace IndoorsForAutoCAD.Common
{
    public static class DbDictionaryExtensions
    {
        public static ObjectId SetAt(this DBDictionary dict, string searchKey, DBObject newValue, Transaction transaction)
        {
            // SetAt runs first so the object belongs to the database before the transaction
            // registers it as newly created; undo recording is then turned off for the new object.
            var id = dict.SetAt(searchKey, newValue);
            newValue.DisableUndoRecording(true);
            transaction.AddNewlyCreatedDBObject(newValue, true);
            return id;
        }

        public static Dictionary<InsensitiveComparisonString, ObjectId> ToObjectIdDictionary(this DBDictionary dbDictionary)
        {
            var dictionary = new Dictionary<InsensitiveComparisonString, ObjectId>();
            foreach (var item in dbDictionary)
            {
                // Entries with null or empty keys are skipped. Keys that are equal under
                // InsensitiveComparisonString collapse into one entry, and the later one in
                // enumeration order wins.
                if (!string.IsNullOrEmpty(item.Key))
                {
                    dictionary[((InsensitiveComparisonString)item.Key)] = item.Value;
                }
            }

            return dictionary;
        }

        public static Dictionary<InsensitiveComparisonString, Xrecord> ToXRecords(this DBDictionary dbDictionary, Transaction transaction)
        {
            var dictionary = new Dictionary<InsensitiveComparisonString, Xrecord>();
            foreach (var item in dbDictionary)
            {
                if (!string.IsNullOrEmpty(item.Key))
                {
                    var xrecord = transaction.GetObjectAs<Xrecord>(item.Value, OpenMode.ForRead, false);
                    // Entries that GetObjectAs does not return as an Xrecord are left out of the
                    // map.
                    if (xrecord != null)
                    {
                        dictionary[((InsensitiveComparisonString)item.Key)] = xrecord;
                    }
                }
            }
            return dictionary;
        }
    }
}
