/*
 * Wraps runtime geocode results for callers: it filters out unusable locations, keeps the rest in
 * a list, and prefers the long label as a display name.
 */
using System;
using System.Collections.Generic;

using Esri.ArcGISRuntime.Tasks.Geocoding;

using ArcGISForCad.Common;

namespace ArcGISForCad.Locators
{
    public class AfcGeocodeResults
    {
        public AfcGeocodeResults(IEnumerable<GeocodeResult> results)
        {
            Values = new List<AfcGeocodeResult>();
            // An exception while enumerating ends the loop quietly, so Values keeps the results
            // added before the failure.
            try
            {
                foreach (GeocodeResult item in results)
                {
                    // Results with no display location are kept; only those with a NaN coordinate
                    // are skipped.
                    if (item.DisplayLocation != null)
                    {
                        if (Double.IsNaN(item.DisplayLocation.X) || Double.IsNaN(item.DisplayLocation.Y))
                            continue;
                    }

                    Values.Add(new AfcGeocodeResult(item));
                }
            }
            catch (Exception) { }
        }

        public List<AfcGeocodeResult> Values { get; }
    }

    public class AfcGeocodeResult
    {
        internal AfcGeocodeResult(GeocodeResult item)
        {
            Result = item;
        }

        internal GeocodeResult Result { get; }

        public string Label
        {
            get { return Result.Label; }
        }
        /// <summary>
        /// Reads the "LongLabel" attribute, which AfcLocator.Geocode asks the service to return,
        /// and gives null when it is absent.
        /// </summary>
        private string LongLabel
        {
            get
            {
                if (Result == null)
                    return null;
                if (!Result.Attributes.ContainsKey("LongLabel"))
                    return null;
                return Result.Attributes["LongLabel"]?.ToString();
            }
        }
        public double Score
        {
            get { return Result.Score; }
        }
        /// <summary>
        /// Uses the long label when present and falls back to the short label.
        /// </summary>
        public string DisplayName => LongLabel ??  Label;

        public AfcPoint DisplayPoint { get { return new AfcPoint( Result.DisplayLocation); } }

        private AfcGeocodeResult() { }
    }
}
