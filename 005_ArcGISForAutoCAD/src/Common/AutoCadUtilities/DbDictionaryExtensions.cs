/*
 * Helpers that add a new object to a DBDictionary within a transaction and copy a DBDictionary's
 * entries into .NET dictionaries keyed by InsensitiveComparisonString. Entries with a null or
 * empty key are skipped, and a repeated key overwrites the earlier value instead of throwing.
 */
using ArcGISForCad.Common;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    internal static class DbDictionaryExtensions
    {
        /// <summary>
        /// Enables undo recording and adds a newly created DBObject.
        /// </summary>
        public static ObjectId SetAt(this DBDictionary dict, string searchKey, DBObject newValue, Transaction transaction)
        {
            // SetAt adds the object to the dictionary and returns its id. The object is then
            // registered with the transaction, so it must be newly created and not already in a
            // database.
            var result = dict.SetAt(searchKey, newValue);
            newValue.DisableUndoRecording(true);
            transaction.AddNewlyCreatedDBObject(newValue, add: true);
            return result;
        }

        /// <summary>
        /// Returns a dictionary of string/ObjectId translated from a DBDictionary
        /// </summary>
        public static Dictionary<InsensitiveComparisonString, ObjectId> ToObjectIdDictionary(this DBDictionary dbDictionary)
        {
            var objectIdDictionary = new Dictionary<InsensitiveComparisonString, ObjectId>();
            foreach (DBDictionaryEntry record in dbDictionary)
            {
                if (string.IsNullOrEmpty(record.Key))
                    continue;
                // The string key converts to InsensitiveComparisonString on assignment, and the
                // indexer replaces any existing value for the same key.
                objectIdDictionary[record.Key] = record.Value;
            }
            return objectIdDictionary;
        }

        /// <summary>
        /// Returns a dictionary of string/XRecord translated from a DBDictionary
        /// </summary>
        public static Dictionary<InsensitiveComparisonString, Xrecord> ToXRecords(this DBDictionary dbDictionary, Transaction transaction)
        {
            var xRecordDictionary = new Dictionary<InsensitiveComparisonString, Xrecord>();
            foreach (DBDictionaryEntry record in dbDictionary)
            {
                if (string.IsNullOrEmpty(record.Key))
                    continue;
                // Entries for which GetObjectAs returns null are left out. The Xrecords are opened
                // in the given transaction, so they are only usable while it is open.
                var xRecord = transaction.GetObjectAs<Xrecord>(record.Value, OpenMode.ForRead, false);
                if (xRecord == null)
                    continue;
                xRecordDictionary[record.Key] = xRecord;
            }
            return xRecordDictionary;
        }        
    }
}
