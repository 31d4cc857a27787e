/*
 * Wraps runtime suggestion results in a list of light objects that expose each suggestion's label
 * and whether it is a collection. Enumeration errors are swallowed.
 */
using System;
using System.Collections.Generic;

using Esri.ArcGISRuntime.Tasks.Geocoding;

using ArcGISForCad.Common;

namespace ArcGISForCad.Locators
{
    public class AfcLocatorSuggestResults
    {
        public AfcLocatorSuggestResults(IEnumerable<SuggestResult> results)
        {
            Values = new List<AfcLocatorSuggestResult>();
            // If enumerating the results throws, the suggestions already wrapped stay in Values
            // and the rest are dropped.
            try
            {
                foreach (SuggestResult item in results)
                {
                    Values.Add(new AfcLocatorSuggestResult(item));
                }
            }
            catch (Exception) { }
        }

        public List<AfcLocatorSuggestResult> Values { get; }
    }

    public class AfcLocatorSuggestResult
    {
        internal AfcLocatorSuggestResult(SuggestResult item)
        {
            Result = item;
        }

        internal SuggestResult Result { get; }

        public string Label
        {
            get { return Result.Label; }
        }

        public bool IsCollection
        {
            get { return Result.IsCollection; }
        }

        /// <summary>
        /// The private parameterless constructor means outside code can create suggestions only
        /// through the internal constructor, which always supplies a result.
        /// </summary>
        private AfcLocatorSuggestResult() { }
    }
}
