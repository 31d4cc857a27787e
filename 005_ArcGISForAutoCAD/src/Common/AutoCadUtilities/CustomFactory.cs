using Autodesk.AutoCAD.DatabaseServices;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    /// <summary>
    /// Creates dictionaries inside a parent dictionary that is open for write.
    /// </summary>
    internal static class CustomFactory
    {
        /// <summary>
        /// Returns the child dictionary stored under the key, creating it when missing. With
        /// replace, an existing child is erased and a new empty one takes its key.
        /// </summary>
        public static DBDictionary CreateDBDictionary(this DBDictionary parent, string key, Transaction transaction,
            bool replace = false)
        {
            if (parent.Contains(key))
            {
                var existing = (DBDictionary)transaction.GetObject(parent.GetAt(key), OpenMode.ForWrite);
                if (!replace)
                    return existing;
                existing.Erase();
            }

            var dictionary = new DBDictionary();
            parent.SetAt(key, dictionary, transaction);
            return dictionary;
        }
    }
}
