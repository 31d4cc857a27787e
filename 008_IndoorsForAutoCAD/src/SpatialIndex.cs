/*
 * Buckets vertices by the truncated X coordinate so a duplicate lookup scans only nearby buckets.
 * A SortedList maps keys to vertex lists; a cached sorted key array supports binary search and is
 * rebuilt whenever AddVertex adds a key.
 */
using System.Collections.Generic;
using System.Linq;

namespace IndoorsForAutoCAD
{
    public class SpatialIndex
    {
        private SortedList<long, List<Vertex>> _Index;

        /// <summary>
        /// Ascending key snapshot that IndexOf searches; starts empty so searches work before any
        /// add.
        /// </summary>
        private long[] _Keys;

        private long[] Keys
        {
            get { return _Keys; }
        }

        public SpatialIndex()
        {
            this._Index = new SortedList<long, List<Vertex>>();
            this._Keys = this._Index.Keys.ToArray();
        }

        private long GetKey(double value)
        {
            // Truncates toward zero: 3.7 gives 3 and -3.7 gives -3, so key 0 covers X strictly
            // between -1 and 1.
            var key = (long)value;

            return key;
        }

        public void AddVertex(Vertex vertex)
        {
            // 1) Get x value       
            long key = GetKey(vertex.Point.X);
            // 2) Check if key exist

            int index = IndexOf(this.Keys, key);
            if (index >= 0)
            {
                this._Index[key].Add(vertex);
                return;
            }
            this._Index.Add(key, new List<Vertex> { vertex });
            // Without this rebuild, later binary searches would miss the new bucket.
            this._Keys = this._Index.Keys.ToArray();
         }

        public bool HasVertex(Vertex vertex, out Vertex match)
        {
            match = null;
            if (this._Index.Count == 0)
            {
                return false;
            }

            long key = GetKey(vertex.Point.X);

            // Check current, left and right keys for match

            // Check current index for match
            bool hasMatch = TryFindMatch(vertex, key, out match);

            // Check left index for match
            if (!hasMatch)
            {
                // Searching neighbours lets X = 5.001 (key 5) match a stored X = 4.999 (key 4) if
                // Equals treats them as equal.
                hasMatch = TryFindMatch(vertex, key - 1, out match);
            }

            // Check right index for match
            if (!hasMatch)
            {
                hasMatch = TryFindMatch(vertex, key + 1, out match);
            }

            return hasMatch;
        }

        private bool TryFindMatch(Vertex vertex, long key, out Vertex match)
        {
            match = null;
            int index = IndexOf(this.Keys, key);
            if (index >= 0)
            {
                var items = this._Index[this.Keys[index]];
                foreach (var item in items)
                {
                    if (item.Equals(vertex))
                    {
                        match = item;
                        return true;
                    }
                }

            }

            return false;
        }


        private static int IndexOf<T>(T[] items, T value)
        {
            // A negative result means not found, which is why callers test index >= 0.
            return System.Array.BinarySearch(items, value);
        }
    }
}
