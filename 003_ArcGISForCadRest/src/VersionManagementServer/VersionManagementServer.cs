/*
 * Talks to an ArcGIS version management REST service: it reads a version's properties, deletes a
 * version, purges its lock, and opens or closes edit and read sessions on it. Each public method
 * builds a URL from the service URI and sends a GET or a form POST with f=json through a private
 * helper. It then reads the body as a string and deserializes it, either into VersionProperties or
 * into GenericResponse, whose Success flag becomes the result. Every request uses its own
 * ArcGISHttpMessageHandler and HttpClient, disposed when the call returns, and session calls send
 * the session GUID in braces.
 */
using Esri.ArcGISRuntime.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace ArcGISForCad.Rest.VersionManagementServer
{
    /// <summary>
    /// Stateless: every method receives the service or server URI, so nothing is shared between
    /// calls.
    /// </summary>
    public static class VersionManagementServer
    {
        /// <summary>
        /// Returns null for a null URI. Otherwise, unlike the other public methods, failures of the
        /// request or of parsing are not caught here and reach the caller.
        /// </summary>
        public static async Task<VersionProperties> VersionProperties(Uri versionManagerUrl, Guid guid)
        {
            if(versionManagerUrl == null)
            {
                return null;
            }
            var httpResponse = await HttpGetVersionInfo(versionManagerUrl, guid);
            var contentString = await httpResponse.Content.ReadAsStringAsync();
            // Whatever body comes back is deserialized into VersionProperties, and fields it does
            // not contain keep their defaults.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<VersionProperties>(contentString);
        }

        /// <summary>
        /// A null URI or any failure gives false, including a null response from HttpDeleteVersion,
        /// whose Content access then throws. The result is true only when the body's success field
        /// is true.
        /// </summary>
        public static async Task<bool> DeleteVersion(Uri versionManagerUri, string versionName)
        {
            if (versionManagerUri == null)
            {
                return false;
            }
            try
            {
                var httpResponse = await HttpDeleteVersion(versionManagerUri, versionName);
                var contentString = await httpResponse.Content.ReadAsStringAsync();
                // The status code is not checked; only the success flag in the body decides the
                // result.
                var genericRespones = Newtonsoft.Json.JsonConvert.DeserializeObject<GenericResponse>(contentString);
                return genericRespones.Success;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same flow as DeleteVersion, but against the purgeLock endpoint.
        /// </summary>
        public static async Task<bool> PurgeLock(Uri versionManagerUri, string versionName)
        {
            if (versionManagerUri == null)
            {
                return false;
            }
            try
            {
                var httpResponse = await HttpPurgeLock(versionManagerUri, versionName);
                var contentString = await httpResponse.Content.ReadAsStringAsync();
                var genericRespones = Newtonsoft.Json.JsonConvert.DeserializeObject<GenericResponse>(contentString);
                return genericRespones.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static async Task<HttpResponseMessage> HttpDeleteVersion(Uri uri, string versionName)
        {
            try
            {
                // The operation name is appended to the URI text, so a service URI S becomes
                // S/delete, and the body carries f=json and versionName.
                var url = $"{uri}/delete";
                Dictionary<string, string> postValue = new Dictionary<string, string>
                {
                    { "f", "json"},
                    { "versionName", versionName }
                };
                // FormUrlEncodedContent escapes the pairs, so a version name with spaces or
                // symbols is sent encoded.
                FormUrlEncodedContent postContent = new FormUrlEncodedContent(postValue);
                using (var agHandler = new ArcGISHttpMessageHandler())
                using (var httpClient = new HttpClient(agHandler))
                {
                    // PostAsync buffers the body by default, so the caller can still read it after
                    // the client is disposed. Any failure here becomes a null response.
                    return await httpClient.PostAsync(url, postContent);
                }
            }
            catch(Exception)
            {
                return null;
            }
        }

        private static async Task<HttpResponseMessage> HttpGetVersionInfo(Uri url, Guid guid)
        {
            using (var agHandler = new Esri.ArcGISRuntime.Http.ArcGISHttpMessageHandler())
            using (var httpClient = new HttpClient(agHandler))
            {
                // The version GUID goes into the path in its default format without braces, unlike
                // the sessionId values sent by the session helpers.
                var query = $"{url}/versions/{guid}?f=json";
                return await httpClient.GetAsync(query);
            }
        }

        private static async Task<HttpResponseMessage> HttpPurgeLock(Uri uri, string versionName)
        {
            try
            {
                // Same request shape as HttpDeleteVersion, posted to S/purgeLock.
                var url = $"{uri}/purgeLock";
                Dictionary<string, string> postValue = new Dictionary<string, string>
                {
                    { "f", "json"},
                    { "versionName", versionName }
                };
                FormUrlEncodedContent postContent = new FormUrlEncodedContent(postValue);
                using (var agHandler = new ArcGISHttpMessageHandler())
                using (var httpClient = new HttpClient(agHandler))
                {
                    return await httpClient.PostAsync(url, postContent);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds S/versions/&lt;versionGuid&gt;, posts startEditing with the session GUID and
        /// returns the body's success field. Any failure, including a missing response or body,
        /// gives false.
        /// </summary>
        public static async Task<bool> StartEditing(Uri serverUrl,Guid versionGuid,Guid sessionGuid)
        {
            try
            {
                var urlCombination = BuildVersionUrl(serverUrl, versionGuid);
                var httpResponse = await HttpStartEditing(urlCombination, sessionGuid);
                var contentString = await httpResponse.Content.ReadAsStringAsync();
                var genericRespones = Newtonsoft.Json.JsonConvert.DeserializeObject<GenericResponse>(contentString);
                return genericRespones.Success;

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same flow as StartEditing, against stopEditing; the helper always asks the server to
        /// save the session's edits.
        /// </summary>
        public static async Task<bool> StopEditing(Uri serverUrl, Guid versionGuid, Guid sessionGuid)
        {
            try
            {
                var urlCombination = BuildVersionUrl(serverUrl, versionGuid);
                var httpResponse = await HttpStopEditing(urlCombination, sessionGuid);
                var contentString = await httpResponse.Content.ReadAsStringAsync();
                var genericRespones = Newtonsoft.Json.JsonConvert.DeserializeObject<GenericResponse>(contentString);
                return genericRespones.Success;

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same flow, opening a read session with startReading.
        /// </summary>
        public static async Task<bool> StartReading(Uri serverUrl, Guid versionGuid, Guid sessionGuid)
        {
            try
            {
                var urlCombination = BuildVersionUrl(serverUrl, versionGuid);
                var httpResponse = await HttpStartReading(urlCombination, sessionGuid);
                var contentString = await httpResponse.Content.ReadAsStringAsync();
                var genericRespones = Newtonsoft.Json.JsonConvert.DeserializeObject<GenericResponse>(contentString);
                return genericRespones.Success;

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same flow, closing the read session with stopReading.
        /// </summary>
        public static async Task<bool> StopReading(Uri serverUrl, Guid versionGuid, Guid sessionGuid)
        {
            try
            {
                var urlCombination = BuildVersionUrl(serverUrl, versionGuid);
                var httpResponse = await HttpStopReading(urlCombination, sessionGuid);
                var contentString = await httpResponse.Content.ReadAsStringAsync();
                var genericRespones = Newtonsoft.Json.JsonConvert.DeserializeObject<GenericResponse>(contentString);
                return genericRespones.Success;

            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Uri BuildVersionUrl(Uri serverUrl, Guid versionGuid)
        {
            // A null serverUrl becomes an empty prefix, leaving only /versions/<guid> as the text.
            return new Uri(serverUrl?.ToString() + "/versions/" + versionGuid.ToString());
        }

        private static async Task<HttpResponseMessage> HttpStartEditing(Uri uri, Guid sessionGuid)
        {
            // The session helpers have no try/catch, so their exceptions surface in the awaiting
            // public method, which returns false.
            var url = uri?.ToString() + "/startEditing";
            // The session GUID is wrapped in braces, so a GUID d in default form is sent as {d}.
            Dictionary<string, string> postValue = new Dictionary<string, string>
                {
                    { "f", "json"},
                    { "sessionId","{" + sessionGuid.ToString() + "}" }
                };
            FormUrlEncodedContent postContent = new FormUrlEncodedContent(postValue);
            // Unlike RequestHandler.PostAsync, the response is returned unread and the caller
            // reads the body.
            using (var agHandler = new ArcGISHttpMessageHandler())
            using (var agClient = new HttpClient(agHandler))
            {
                return await agClient.PostAsync(url, postContent);
            }
        }

        private static async Task<HttpResponseMessage> HttpStopEditing(Uri uri, Guid sessionGuid)
        {
            var url = uri?.ToString() + "/stopEditing";
            //f = json
            //sessionId = the GUID of the active edit session.
            //saveEdits = true when edits from the session are to be saved into the version.

            Dictionary<string, string> postValue = new Dictionary<string, string>
                {
                    { "f", "json"},
                    { "saveEdits", "true"},
                    { "sessionId","{" + sessionGuid.ToString() + "}" }
                };
            FormUrlEncodedContent postContent = new FormUrlEncodedContent(postValue);
            using (var agHandler = new ArcGISHttpMessageHandler())
            using (var agClient = new HttpClient(agHandler))
            {
                return await agClient.PostAsync(url, postContent);
            }
        }

        private static async Task<HttpResponseMessage> HttpStartReading(Uri uri, Guid sessionGuid)
        {
            var url = uri?.ToString() + "/startReading";
            //f = json
            //sessionId = the GUID of the active session.
            Dictionary<string, string> postValue = new Dictionary<string, string>
                {
                    { "f", "json"},
                    { "sessionId","{" + sessionGuid.ToString() + "}" }
                };
            FormUrlEncodedContent postContent = new FormUrlEncodedContent(postValue);
            using (var agHandler = new ArcGISHttpMessageHandler())
            using (var agClient = new HttpClient(agHandler))
            {
                return await agClient.PostAsync(url, postContent);
            }
        }

        private static async Task<HttpResponseMessage> HttpStopReading(Uri uri, Guid sessionGuid)
        {
            var url = uri?.ToString() + "/stopReading";
            //f = json
            //sessionId = the GUID of the active session.
            Dictionary<string, string> postValue = new Dictionary<string, string>
                {
                    { "f", "json"},
                    { "sessionId","{" + sessionGuid.ToString() + "}" }
                };
            FormUrlEncodedContent postContent = new FormUrlEncodedContent(postValue);
            using (var agHandler = new ArcGISHttpMessageHandler())
            using (var agClient = new HttpClient(agHandler))
            {
                return await agClient.PostAsync(url, postContent);
            }
        }
    }

    /// <summary>
    /// Deserialized from the GET on versions/&lt;guid&gt;; flags absent from the JSON stay false.
    /// </summary>
    public class VersionProperties
    {
        [JsonProperty("versionName")]
        public string VersionName { get; set; }

        [JsonProperty("versionGuid")]
        public Guid VersionGuid { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("isBeingEdited")]
        public bool IsBeingEdited { get; set; }

        [JsonProperty("isBeingRead")]
        public bool IsBeingRead { get; set; }

        [JsonProperty("hasConflicts")]
        public bool HasConflicts { get; set; }

        [JsonProperty("hasUninspectedConflicts")]
        public bool HasUnInspectedConflicts { get; set; }

        [JsonProperty("isLocked")]
        public bool IsLocked { get; set; }

        [JsonProperty("access")]
        public string Access { get; set; }

        [JsonProperty("lockOwner")]
        public string LockOwner { get; set; }
    }

    /// <summary>
    /// Error detail attached to a GenericResponse, carrying the extended error code.
    /// </summary>
    public class ErrorResponse
    {
        [JsonProperty("extendedCode")]
        public long ExtendedCode { get; set; }


        [JsonProperty("message")]
        public bool ErrorMessage { get; set; }
    }

    /// <summary>
    /// Result of the POST operations. Success stays false when the body has no success field, which
    /// the public methods treat as failure.
    /// </summary>
    public class GenericResponse 
    {
        [JsonProperty("success")]
        public bool Success { get; set; }


        [JsonProperty("error")]
        public ErrorResponse Error { get; set; }
    }

}
