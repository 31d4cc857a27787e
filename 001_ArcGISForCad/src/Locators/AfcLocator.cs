/*
 * Wraps one geocode service address. A locator is created from a portal item or a plain URL and
 * checked against the service. Each later geocode, description, property or capability query
 * builds a fresh LocatorTask from the stored address. Failures come back as null, false, an empty
 * result or a message instead of exceptions. AfcLocatorDto carries the name and address for saving
 * to settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Esri.ArcGISRuntime.Tasks.Geocoding;

using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Layers;
using Esri.ArcGISRuntime.Geometry;

namespace ArcGISForCad.Locators
{
    public class AfcLocator : AggregateRoot
    {
        private readonly Uri _geocodeServiceUrl;
        
        public AfcLocator(string name, Uri url)
        {
            Name = name;
            _geocodeServiceUrl = url;
        }

        public AfcLocatorDto LocatorDto { get { return new AfcLocatorDto(Name, LocatorUrl);  } }

        public Uri LocatorUrl { get { return _geocodeServiceUrl; } }

        public string Name { get;}

        /// <summary>
        /// Returns null when a portal item cannot be loaded, is not a geocoding service, has no
        /// service info, or any step throws.
        /// </summary>
        public static async Task<AfcLocator> TryToCreateLocator(string locatorUrl)
        {
            Uri serviceUri = null;
            try
            {
                if(RuntimeLayerFactory.IsPortalItem(locatorUrl))
                {
                    var portalItem = await RuntimeLayerFactory.CreatePortalItemAsync(locatorUrl);
                    if (portalItem == null)
                        return null;
                    // Portal items of any other type leave serviceUri null, so the method returns
                    // null below.
                    if (portalItem.Type == Esri.ArcGISRuntime.Portal.PortalItemType.GeocodingService)
                        serviceUri = portalItem.ServiceUrl;
                }
                else
                {
                    serviceUri = new Uri(locatorUrl);
                }

                if (serviceUri == null)
                    return null;

                var locatorTask = await LocatorTask.CreateAsync(serviceUri);

                // The name is the second-to-last path segment: ".../services/World/GeocodeServer"
                // gives "World", while a trailing slash (".../GeocodeServer/") gives
                // "GeocodeServer".
                var uriParts = serviceUri.AbsoluteUri.Split('/');
                var name = uriParts[uriParts.Length -2];

                return locatorTask.LocatorInfo == null ? null : new AfcLocator(name, serviceUri);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Searches within the default world box, projected into the map's spatial reference unless
        /// the map's WKT is unknown, in which case the box is used as is.
        /// </summary>
        public async Task<AfcGeocodeResults> Geocode(string searchText, AfcDocument afaDoc, int  maxResults = 0)
        {
            var defaultWorldBox = BoundingBox.DefaultBoundingBox;
            var bBox = afaDoc.Map.IsUnknownWkt ? defaultWorldBox : new BoundingBox((Envelope)GeometryEngine.Project((Envelope)defaultWorldBox, afaDoc.Map.SpatialReference));
            return await Geocode(searchText, bBox, maxResults);
        }

        /// <summary>
        /// Results are returned in the search area's spatial reference; null is returned if the
        /// envelope cast, task creation or the query throws.
        /// </summary>
        public async Task<AfcGeocodeResults> Geocode(string searchText, BoundingBox bBox, int maxResults = 0)
        {
            try
            {
                var searchArea = (Envelope)bBox;
                var localRequestParams = new GeocodeParameters()
                {
                    OutputSpatialReference = searchArea.SpatialReference,
                    SearchArea = searchArea
                };
                // A maxResults of zero or less leaves the service's default limit in place.
                if (maxResults > 0) { localRequestParams.MaxResults = maxResults; }
                localRequestParams.ResultAttributeNames.Add("LongLabel");

                var locatorTask = await GetLocatorTask();
                var results = await locatorTask.GeocodeAsync(searchText, localRequestParams);
                return new AfcGeocodeResults(results);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Gives an empty string when the service has no locator info, and the exception message
        /// when creating the task fails.
        /// </summary>
        public async Task<string> GetDescription()
        {
            try
            {
                var locatorTask = await GetLocatorTask();
                return locatorTask.LocatorInfo == null ? string.Empty :  locatorTask.LocatorInfo.Description;
            }
            catch (Exception e){
                return e.Message; 
            }
        }

        /// <summary>
        /// Gives an empty dictionary when there is no locator info and null on an exception, so
        /// callers can tell the two cases apart.
        /// </summary>
        public async Task<IReadOnlyDictionary<string,string>> GetProperties()
        {
            try
            {
                var locatorTask = await GetLocatorTask();
                return locatorTask.LocatorInfo == null ? new Dictionary<string, string>() : locatorTask.LocatorInfo.Properties;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Reports whether the service supports address search; missing info or any error gives
        /// false.
        /// </summary>
        public async Task<bool> TestLocator()
        {
            try
            {
                var locatorTask = await GetLocatorTask();
                return locatorTask.LocatorInfo == null ? false : locatorTask.LocatorInfo.SupportsAddresses;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Creates a new task on every call; no task is cached between queries.
        /// </summary>
        private async Task<LocatorTask> GetLocatorTask()
        {
            var locatorTask = await LocatorTask.CreateAsync(_geocodeServiceUrl);
            return locatorTask;
        }
    }

    public sealed class AfcLocatorDto
    {
        public AfcLocatorDto(string name, Uri portalUrl)
        {
            LocatorName = name;
            LocatorUrl = portalUrl;
        }
        public string LocatorName { get; set; }
        public Uri LocatorUrl { get; set; }
    }
}
