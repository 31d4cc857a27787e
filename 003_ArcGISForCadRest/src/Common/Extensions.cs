/*
 * Converts dates to JavaScript time, merges dictionary entries and joins URL paths.
 * ToJavaScriptTicks ignores DateTime.Kind and divides whole ticks, so 1970-01-01 00:00:01 gives
 * 10,000,000 ticks and 1000 milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace ArcGISForCad.Rest.Common
{
    static class Extensions
    {
        private static readonly DateTime JsBaseTime = new DateTime(1970, 1, 1);

        public static long ToJavaScriptTicks(this DateTime dateTime)
        {
            return (long)(dateTime - JsBaseTime).Ticks / 10000;
        }

        public static Dictionary<T1, T2> AddRange<T1, T2>(
                this Dictionary<T1, T2> dictionary,
                IEnumerable<KeyValuePair<T1, T2>> entries)
        {
            // A null dictionary yields a new empty one, and the entries are not added to it.
            if (dictionary == null)
                return new Dictionary<T1, T2>();
            foreach (var entry in entries)
            {
                // An existing key keeps its value, so the first value seen for a key wins.
                if (!dictionary.ContainsKey(entry.Key))
                    dictionary.Add(entry.Key, entry.Value);
            }
            return dictionary;
        }


        public static Uri Append(this Uri uri, params string[] paths)
        {
            return new Uri(paths.Aggregate(uri.AbsoluteUri, (current, path) =>
                    $"{current.TrimEnd('/')}/{path.TrimStart('/')}"));
        }

    }
}
