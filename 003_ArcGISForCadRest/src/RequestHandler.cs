/*
 * Sends form-encoded POST requests to a REST endpoint and returns the response body as a string.
 * It also holds a target URL, an envelope and a spatial reference whose WKT is read and written
 * through WKt. PackagePayload turns key/value pairs into a request body that can then be passed to
 * PostAsync.
 */
using ArcGISForCad.CommonData;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace ArcGISForCad.Rest
{
    public class RequestHandler
    {
        public RequestHandler(string url)
        {
            this.TargetUrl = url;
        }

        public Envelope Envelope { get; set; }

        public string WKt
        {
            get => this.RestSpatialReference.Wkt;
            set => this.RestSpatialReference.Wkt = value;
        }

        protected string TargetUrl { get; }

        /// <summary>
        /// Created once per handler, so WKt always reads and writes this same instance.
        /// </summary>
        protected RestSpatialReference RestSpatialReference { get; } = new RestSpatialReference();

        internal static StringContent PackagePayload<T1, T2>(IEnumerable<KeyValuePair<T1, T2>> payload)
        {
            // Pairs with a null value are dropped, and keys and values are URL-encoded through
            // ToString. For example, (f, json), (where, a=1), (x, null) gives f=json&where=a%3D1.
            var formUrlEncodedContent = payload
              .Where(i => i.Value != null)
              .Select(i => $"{WebUtility.UrlEncode(i.Key.ToString())}={WebUtility.UrlEncode(i.Value.ToString())}");

            return new StringContent(string.Join("&", formUrlEncodedContent), null, "application/x-www-form-urlencoded");
        }

        protected string PostAsync(HttpClient httpClient, string url, HttpContent payload)
        {
            try
            {
                // Blocks on the task. A status other than 200 yields an empty string, and any
                // exception is rethrown as RestResponseException with the original message and
                // inner exception.
                var responseMessage = httpClient.PostAsync(new Uri(url), payload).Result;

                if (responseMessage.StatusCode != HttpStatusCode.OK)
                {
                    return string.Empty;
                }

                var content = responseMessage.Content.ReadAsStringAsync().Result;
                
                payload.Dispose();
                responseMessage.Dispose();

                return content;

            }
            catch (Exception ex)
            {
                throw new Exceptions.RestResponseException(ex.Message, ex.InnerException);
            }
        }

        protected string PostAsync(string url, HttpContent payload)
        {
            // Each call gets a fresh ArcGIS handler and client, and both are disposed once the
            // body has been read.
            using (var agHandler = new ArcGISHttpMessageHandler())
            using (var httpClient = new HttpClient(agHandler))
            {
                return PostAsync(httpClient, url, payload);
            }
        }
    }
}
