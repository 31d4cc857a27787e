using System;
using ArcGISForCad.Document;
using ArcGISForCad.Locators;

namespace ArcGISForCad.Services
{
    /// <summary>
    /// Shows geocode results in the host's drawing.
    /// </summary>
    public interface ILocatorService
    {
        Action<AfcDocument, AfcGeocodeResult> HighlightResult { get; }
        Action<AfcDocument> ClearResult { get; }
    }
}
