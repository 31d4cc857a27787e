/*
 * Keeps the user's list of portal connections and the current one, and builds ArcGIS Runtime
 * portal objects for them, stored in a per-session dictionary keyed by each portal's normalized
 * sign-in URL. Initialize must run first: it sets the global certificate, TLS and challenge
 * handlers, then restores saved connections and picks a current portal. GetRuntimePortalAsync
 * reuses a session portal or decides between the default ArcGIS Online portal, anonymous access
 * and an interactive login. It probes the portal's portals/self JSON to learn whether it is
 * public, requires SSL or supports OAuth. UpdateAppSettings writes the list back to the
 * application settings.
 */
using ArcGISForCad.App;
using ArcGISForCad.Authentication;
using ArcGISForCad.Common;
using ArcGISForCad.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using static ArcGISForCad.App.AfcEnvironment;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Security;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Threading;
using AuthenticationManager = Esri.ArcGISRuntime.Security.AuthenticationManager;

namespace ArcGISForCad.Portal
{
    /// <summary>
    /// Manages portal connections
    /// </summary>
    internal class PortalManager : AggregateRoot
    {
        // TESTING: Used to flag test mode
        private static bool _isTesting;

        /// <summary>
        /// Session cache of Runtime portals, keyed by GetSignInUrl of the portal URI, so every
        /// lookup must normalize its URL the same way to hit an entry.
        /// </summary>
        private readonly Dictionary<string, ArcGISPortal> _sessionRuntimePortals;
        /// <summary>
        /// Backing field for CurrentPortal; written only through the setter so the active flag and
        /// change notification stay in step.
        /// </summary>
        private AfcPortal _currentAfcPortal;

        /// <summary>
        /// Portal connection manager constructor
        /// </summary>
        public PortalManager()
        {
            // Portals is created in the constructor because it is a readonly field that the rest
            // of the class assumes is never null.
            Portals = new ObservableCollection<AfcPortal>();
            _sessionRuntimePortals = new Dictionary<string, ArcGISPortal>();
            // The flag is static, so constructing a new manager resets test mode for every
            // instance.
            _isTesting = false;
        }

        /// <summary>
        /// Current list of connections in the portal manager
        /// </summary>
        public readonly ObservableCollection<AfcPortal> Portals;

        /// <summary>
        /// Computed on demand, so it raises no change event by itself; AddPortal and RemovePortal
        /// call Notify for it after changing the list.
        /// </summary>
        public bool ContainsArcGISOnline => Portals.Any(p => p.IsArcGISOnline);

        /// <summary>
        /// Gets the first AGO portal in the Runtime portals list
        /// </summary>
        private ArcGISPortal _sessionAGOLPortal => _sessionRuntimePortals.Values.FirstOrDefault(p => p.Uri.IsArcGISPortal());

        /// <summary>
        /// Returns or sets the current portal
        /// </summary>
        public AfcPortal CurrentPortal
        {
            get => _currentAfcPortal;
            set
            {
                // A null assignment is ignored, so once a portal is selected there is always a
                // current portal.
                if (value == null) return;

                // Selecting a portal with the same user and URL as the current one is treated as
                // no change: no flag is toggled and no notification is raised.
                if (_currentAfcPortal?.User == value.User && _currentAfcPortal?.PortalUrl == value.PortalUrl)
                    return;

                // The previous portal is deactivated before the field is replaced, so at most one
                // portal carries IsActivePortal at a time.
                if (CurrentPortal != null)
                    CurrentPortal.IsActivePortal = false;

                _currentAfcPortal = value;
                if (CurrentPortal == null)
                    return;

                CurrentPortal.IsActivePortal = true;
                // Raised only when the selection actually changed; callers that change the current
                // portal's contents in place can use NotifyCurrentPortal directly.
                NotifyCurrentPortal();
            }
        }

        internal void NotifyCurrentPortal()
        {
            Notify(nameof(CurrentPortal));
        }

        /// <summary>
        /// Corrects AGS portal URL
        /// </summary>
        public static string CorrectPortalUrl(string url)
        {
            // Null passes through unchanged rather than throwing.
            if (url == null) return null;

            // Trim the URL and all trailing slashes
            url = url.Trim();
            url = url.TrimEnd('/');

            // Trim known key words using string utilities
            url = TrimKeyWords(url, "/home");
            url = TrimKeyWords(url, "/sharing/rest");
            
            return url;
        }

        private static string TrimKeyWords(string url, string keyWords)
        {
            // Matching is case-insensitive, and only a suffix is removed; the same words in the
            // middle of the URL are left alone.
            if (!url.EndsWith(keyWords, StringComparison.OrdinalIgnoreCase))
                return url;
            // LastIndexOf finds the occurrence at the end that EndsWith just confirmed, so only
            // that suffix is cut.
            return url.Remove(url.LastIndexOf(keyWords, StringComparison.OrdinalIgnoreCase), keyWords.Length);
        }

        public static Uri CorrectPortalUrl(Uri uri)
        {
            // Builds a new Uri from the corrected string, so a URL that becomes invalid after
            // trimming throws UriFormatException here.
            return new Uri(CorrectPortalUrl(uri.AbsoluteUri));
        }

        /// <summary>
        /// Returns portal sign-in URL
        /// </summary>
        public static string GetSignInUrl(string url)
        {
            if (url == null) return null;

            url = url.Trim();
            const string endPoint = "/sharing/rest";
            const StringComparison comparison = StringComparison.OrdinalIgnoreCase;
            // A URL that already contains the REST endpoint anywhere is returned as is, trailing
            // slash included, so nothing is appended twice.
            if (url.IndexOf(endPoint, comparison) >= 0) return url;

            url = url.TrimEnd('/');
            // The slash trimmed above and the one added here give exactly one separator before
            // "sharing/rest".
            url = url + "/" + endPoint.TrimStart('/');

            return url;
        }

        public static Uri GetSignInUri(Uri url)
        {
            return new Uri(GetSignInUrl(url.ToString()));
        }

        /// <summary>
        /// Checks whether the portal supports OAuth
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static async Task<bool> SupportsOAuth(string url)
        {
            // Queries the portal's self description, where the "supportsOAuth" flag is read.
            var request = new HttpRequestMessage(HttpMethod.Get, GetPortalSelfUrl(url));
            // Uses the system default proxy so the probe goes through the same route as other web
            // requests.
            var handler = new HttpClientHandler { Proxy = WebRequest.DefaultWebProxy };
            var httpClient = new HttpClient(handler);
            try
            {
                var response = await httpClient.SendAsync(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var jResponse = JObject.Parse(await response.Content.ReadAsStringAsync());
                    // A missing "supportsOAuth" field falls through to false.
                    if (jResponse?["supportsOAuth"] is JToken apiLevel)
                        return apiLevel.Value<bool>();
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                handler?.Dispose();
                httpClient?.Dispose();
                request?.Dispose();
            }
            // Any non-200 status, unparsable body or network exception ends here, so false means
            // either "no OAuth" or "could not tell".
            return false;
        }

        /// <summary>
        /// Toggles useTest flag for Development Mode
        /// </summary>
        /// <param name="useTest">true - DEV; false - PROD</param>
        public static void UseTestClientId(bool useTest)
        {
            // Only stores the flag in the static field; nothing else in this class reads it.
            _isTesting = useTest;
        }

        /// <summary>
        /// Validates the SSL certificate.
        /// </summary>
        /// <returns>True if the certificate has no policy errors.</returns>
        public static bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Installed as the global ServicePointManager callback in SetupAuthentication, so any
            // certificate with a name mismatch, chain error or missing certificate rejects the
            // connection.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns true if a given portal is registered under Portal Manager
        /// </summary>
        /// <param name="portalUrl"></param>
        /// <returns></returns>
        public bool ContainsPortal(Uri portalUrl)
        {
            var signInUrl = GetSignInUrl(portalUrl.ToString());
            return Portals.FirstOrDefault(p => p.SignInUrl == signInUrl) != null;
        }

        /// <summary>
        /// Adds a portal connection to Portal Manager
        /// </summary>
        /// <param name="portalUrl">REST API compliant portal URL</param>
        /// <param name="name">Portal name</param>
        /// <returns></returns>
        public AfcPortal AddPortal(Uri portalUrl, string name)
        {
            // Any exception, such as a malformed URL, makes the method return null instead of
            // throwing to the caller.
            try
            {
                // Only the two exact ArcGIS Online hosts are matched; organization subdomains keep
                // the name passed in.
                if (portalUrl.Host == "www.arcgis.com" || portalUrl.Host == "arcgis.com")
                {
                    // The name is forced so the ArcGIS Online connection always shows under one
                    // label, whatever the caller passed.
                    name = "ArcGIS Online";
                    // Fix mixed schemes just in case
                    if (portalUrl.Scheme == "http")
                        portalUrl = new Uri(AgolPath.AbsoluteUri);
                }

                // Deduplication is by sign-in URL, so adding an existing portal returns the stored
                // instance and keeps its original name.
                var signInUrl = GetSignInUrl(portalUrl.ToString());
                var afcPortal = Portals.FirstOrDefault(p => p.SignInUrl == signInUrl);
                if (afcPortal != null)
                    return afcPortal;

                afcPortal = new AfcPortal(portalUrl, name);
                Portals.Add(afcPortal);

                // Raised after every real addition, because the computed ContainsArcGISOnline may
                // have changed.
                Notify(nameof(ContainsArcGISOnline));
                return afcPortal;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Add portal connection to Portal Manager
        /// </summary>
        /// <param name="portalUrl">REST API-compliant portal URL</param>
        public AfcPortal AddPortalByUrl(Uri portalUrl)
        {
            // The host name, for example "gis.example.org", is used as the default display name.
            return AddPortal(portalUrl, portalUrl.Host);
        }

        /// <summary>
        /// Add AGO portal connection to the portal-manager
        /// </summary>
        /// <returns></returns>
        public AfcPortal CreateAgolAfcPortal()
        {
            // Goes through AddPortal, so an existing ArcGIS Online entry is returned rather than
            // duplicated.
            return AddPortal(AgolPath, "ArcGIS Online");
        }

        /// <summary>
        /// Returns Runtime portal for a given portal, creating one if it does not exist in the current session
        /// </summary>
        /// <param name="portalUrl"></param>
        /// <returns></returns>
        public async Task<ArcGISPortal> GetRuntimePortalAsync(Uri portalUrl, CancellationToken cancellationToken = default)
        {
            // Returns null without any request when offline or when no URL is given.
            if (NetworkMonitor.Disconnected() || string.IsNullOrEmpty(portalUrl?.AbsoluteUri))
                return null;

            // Normalizes to the cache key; if the portal reports allSSL, the key is upgraded to
            // https so http and https requests share one session entry.
            var signInUrl = GetSignInUrl(portalUrl.AbsoluteUri);
            if (signInUrl.StartsWith("http:", StringComparison.OrdinalIgnoreCase) &&
                await IsUsingHttpsPortal(signInUrl, cancellationToken))
            {
                signInUrl = signInUrl.Replace("http:", "https:");
            }

            // A cached portal is returned even if it is anonymous; only
            // GetRuntimePortalWithLoginAsync insists on a signed-in user.
            if (_sessionRuntimePortals.TryGetValue(signInUrl, out var foundRuntimePortal))
                return foundRuntimePortal;

            // ArcGIS Online and its organizations share one Runtime portal: any cached one is
            // reused, otherwise the default portal is created by passing a null URL.
            if (portalUrl.IsArcGISPortal() || portalUrl.IsArcGISOrg())
            {
                var runtimePortal = _sessionAGOLPortal ?? await CreateRuntimePortalAsync(null, cancellationToken);
                if (runtimePortal != null)
                    AddSessionRuntimePortal(runtimePortal);
                return runtimePortal;
            }

            // Portals that report public access, or that report no access level at all, are opened
            // anonymously without a login prompt.
            if (await IsPublicAccessPortal(portalUrl.AbsoluteUri, cancellationToken))
            {
                var runtimePortal = await CreateRuntimePortalAsync(portalUrl, cancellationToken);
                if (runtimePortal != null)
                    AddSessionRuntimePortal(runtimePortal);
                return runtimePortal;
            }
            // Private portals, and portals whose self query fails, require interactive login.
            return await GetRuntimePortalWithLoginAsync(portalUrl, cancellationToken);
        }

        /// <summary>
        /// Returns Runtime portal for a given portal, creating one if it does not exist in the current session
        /// </summary>
        /// <param name="portalUrl"></param>
        /// <returns></returns>
        public async Task<ArcGISPortal> GetRuntimePortalWithLoginAsync(Uri portalUrl, CancellationToken cancellationToken = default)
        {
            // Follows the same offline, URL and https checks as GetRuntimePortalAsync so both
            // methods compute the same cache key.
            if (NetworkMonitor.Disconnected() || string.IsNullOrEmpty(portalUrl?.AbsoluteUri))
                return null;

            var signInUrl = GetSignInUrl(portalUrl.AbsoluteUri);
            if (signInUrl.StartsWith("http:", StringComparison.OrdinalIgnoreCase) &&
                await IsUsingHttpsPortal(signInUrl, cancellationToken))
            {
                signInUrl = signInUrl.Replace("http:", "https:");
            }

            // A cached signed-in portal is reused; a cached anonymous one is dropped so it can be
            // replaced by a signed-in portal below.
            if (_sessionRuntimePortals.TryGetValue(signInUrl, out var foundRuntimePortal))
            {
                if (foundRuntimePortal.User != null)
                    return foundRuntimePortal;
                RemoveSessionRuntimePortal(foundRuntimePortal);
            }

            // The credential must be obtained before the portal is created, so CreateAsync can
            // pick it up and return a portal with a User.
            if (!await LoginToPortalAsync(portalUrl))
                return null;

            // Created only after a successful login; a null result leaves the cache without an
            // entry for this URL.
            var runtimePortal = await CreateRuntimePortalAsync(portalUrl, cancellationToken);
            if (runtimePortal != null)
                AddSessionRuntimePortal(runtimePortal);
            return runtimePortal;
        }

        /// <summary>
        /// Returns Runtime portal for a given portal, creating one if it does not exist in the current session
        /// </summary>
        /// <param name="portalUrl"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<ArcGISPortal> CreateRuntimePortalAsync(Uri portalUrl, CancellationToken cancellationToken)
        {
            // A null URL creates the default ArcGIS Online portal; otherwise the given URL is used
            // with the caller's cancellation token.
            try
            {
                // RUNTIME PORTALS ARE ONLY FOR ARCGIS SERVER - NOT OGC
                return portalUrl == null
                    ? await ArcGISPortal.CreateAsync()
                    : await ArcGISPortal.CreateAsync(portalUrl, cancellationToken);
            }
            catch (Exception)
            {
                // If proxy credentials are missing, request them and then try again
                // Throws a nasty sockets exception before throwing the proper answer
                if (await HttpUtilities.ProxyCredentialsMissing())
                {
                    // Retries once after asking for proxy credentials; if the user declines or the
                    // second attempt fails, the method returns null.
                    try
                    {
                        // The request targets the configured proxy address, not the portal,
                        // because the proxy is what is refusing the connection.
                        var credRequest = new CredentialRequestInfo
                        {
                            AuthenticationType = AuthenticationType.Proxy,
                            ProxyServiceUri = HttpUtilities.GetProxyAddress()
                        };
                        await ProxyCredentialHandler.GetProxyCredentialAsync(credRequest);

                        // RUNTIME PORTALS ARE ONLY FOR ARCGIS SERVER - NOT OGC
                        return portalUrl == null
                            ? await ArcGISPortal.CreateAsync()
                            : await ArcGISPortal.CreateAsync(portalUrl, cancellationToken);
                    }
                    catch (Exception)
                    {
                        // user chose not to provide proxy credentials
                    }
                }
            }

            // Reached when the first attempt failed for a reason other than missing proxy
            // credentials, or when the retry failed.
            return null;
        }

        /// <summary>
        /// Tests whether login was successful
        /// </summary>
        /// <param name="portalUrl"></param>
        /// <returns>true: if login successful; false: if login failed</returns>
        private async Task<bool> LoginToPortalAsync(Uri portalUrl)
        {
            // Any exception, including a cancelled credential prompt, is reported as a failed
            // login.
            try
            {
                // Asks the portal which authentication scheme it uses, which decides the type of
                // credential to request.
                var authType = await SecurityInfo.GetEsriAuthenticationType(portalUrl.AbsoluteUri);
                // With proxy authentication and no OAuth support, no portal credential is
                // requested; proxy credentials are handled when the portal is created.
                if (AuthenticationType.Proxy == authType && 
                    !await SupportsOAuth(portalUrl.AbsoluteUri))
                {
                    return true;
                }

                // The challenge is aimed at the sign-in URL, for example
                // ".../portal/sharing/rest", the same form used to look up credentials elsewhere.
                var challengeUri = GetSignInUri(portalUrl);
                var challengeRequest = new CredentialRequestInfo
                {
                    ServiceUri = challengeUri,
                    AuthenticationType = authType
                };

                // Routed through the AuthenticationManager, so the challenge handler set in
                // SetupAuthentication shows any prompt, and the credential becomes available to
                // later requests.
                var credential = await AuthenticationManager.Current.GetCredentialAsync(challengeRequest, false);
                return credential != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Method to register ArcGIS Server with AGS
        /// </summary>
        public void RegisterAdminServerForSharing(AfcPortal portal, Uri serviceUri)
        {
            // we use a trusted server - when we add new server we can make this more robust
            // we need to use a '/admin' url - so modify the url and assume it works
            var serverInfo = new ServerInfo(new Uri(serviceUri.AbsoluteUri.Replace(
                "rest/services", "rest/admin/services")))
            {
                // Ties the server to the portal, so requests to the admin URL use the portal's
                // credentials.
                OwningSystemUri = portal.PortalUrl
            };
            AuthenticationManager.Current.RegisterServer(serverInfo);
        }

        public void Initialize()
        {
            // Runs first because the certificate callback and handlers must be in place before any
            // AuthenticationManager call or portal request.
            SetupAuthentication();
            try
            {
                // AGO needs TLS1.2
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                // Get portal connections from application settings
                foreach (var portalDto in AfcSession.CurrentSession.AppSettings.PortalDtoList)
                {
                    // Saved entries pass through AddPortal, so duplicates in the settings collapse
                    // into one connection.
                    AddPortal(portalDto.PortalUrl, portalDto.PortalName);
                }

                // Make a connection to the last used portal if any connections exist
                if (Portals.Count != 0)
                {
                    var portalName = AfcSession.CurrentSession.AppSettings.LastUsedPortalName;
                    if (!string.IsNullOrWhiteSpace(portalName))
                        CurrentPortal = Portals.FirstOrDefault(p => p.Name.Equals(portalName));
                    // The null-coalescing assignment only applies when the last used name was
                    // blank or did not match.
                    CurrentPortal ??= Portals.Last();
                    return;
                }

                // If no current portals exist, create an AGO portal
                CurrentPortal = CreateAgolAfcPortal();
            }
            catch (Exception ex)
            {
                // Initialization errors are shown to the user rather than rethrown, so startup
                // continues.
                MessageBox.Show($"{Strings.PortalManager_ErrorInitializing}... {ex.Message}");
            }
            finally
            {
                // Ensures a current portal even after an exception part-way through, provided at
                // least one portal was added.
                CurrentPortal ??= Portals?.LastOrDefault();
            }
        }

        public void SignOutFromRuntimePortalForRemoval(ArcGISPortal runtimePortal)
        {
            // Looks up the credential by sign-in URI, the same form used when logging in, so it is
            // found whichever portal URL form was stored.
            var cred = CredentialHelper.TryFindExistingCredential(GetSignInUri(runtimePortal.Uri));
            if (cred != null)
            {
                CredentialCacheManager.RemoveCredential(cred);
                // The credential is removed from both the app's cache and the
                // AuthenticationManager, so neither source restores the session.
                AuthenticationManager.Current.RemoveCredential(cred);
            }

            // Nothing is recreated afterwards, unlike SignOutFromRuntimePortal, because the portal
            // is being removed.
            RemoveSessionRuntimePortal(runtimePortal);
        }

        public async Task<ArcGISPortal> SignOutFromRuntimePortal(ArcGISPortal runtimePortal)
        {
            // remove credentials from all caches
            var cred = CredentialHelper.TryFindExistingCredential(GetSignInUri(runtimePortal.Uri));
            if (cred != null)
            {
                CredentialCacheManager.RemoveCredential(cred);
                AuthenticationManager.Current.RemoveCredential(cred);
            }

            RemoveSessionRuntimePortal(runtimePortal);
            // After sign-out, a public portal is reopened anonymously so callers still get a
            // usable portal; a private one yields null.
            if (await IsPublicAccessPortal(runtimePortal.Uri.AbsoluteUri, CancellationToken.None))
                return await GetRuntimePortalAsync(runtimePortal.Uri, CancellationToken.None);

            return null;
        }

        public async Task<bool> TestPortalAsync(Uri portalUrl)
        {
            var url = portalUrl.Append("sharing/rest");
            var webPortalUrl = new Uri(url.AbsoluteUri);

            try
            {
                using (var handler = new HttpClientHandler())
                {
                    handler.ClientCertificateOptions = ClientCertificateOption.Automatic;

                    using (var client = new HttpClient())
                    {
                        using (var response = await client.GetAsync(webPortalUrl))
                        {
                            // Only 404 means "no portal here"; 401, 403 or 500 still show that
                            // something answers at the address.
                            return response?.StatusCode != HttpStatusCode.NotFound;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var webEx = ex as WebException;
                // A host name that cannot be resolved means the portal does not exist.
                if (webEx?.Status == WebExceptionStatus.NameResolutionFailure || (ex as HttpRequestException)?.HttpRequestError == HttpRequestError.NameResolutionError)
                    return false;
                // A 404 reported through an exception is treated like the status check above.
                if ((webEx?.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                    return false;
                // Other failures, such as certificate or timeout errors, are treated as a
                // reachable portal.
                return true;
            }
        }

        public void UpdateAppSettings()
        {
            // The saved list is rebuilt from scratch so removed portals disappear and order
            // follows Portals.
            AfcSession.CurrentSession.AppSettings.PortalDtoList.Clear();
            foreach (var portal in Portals)
            {
                AfcSession.CurrentSession.AppSettings.PortalDtoList.Add(portal.PortalDto);
            }

            // Dereferences CurrentPortal, so this must only run once a portal has been selected,
            // as Initialize and RemovePortal ensure.
            AfcSession.CurrentSession.AppSettings.LastUsedPortalName = CurrentPortal.Name;
        }

        public async Task UpdatePortalCredentialsFromCacheAsync()
        {
            // Keys are copied to a list so entries can be replaced inside the loop without
            // enumerating the live dictionary.
            var keys = _sessionRuntimePortals.Keys?.ToList();
            foreach (var key in keys)
            {
                var signedOutPortal = _sessionRuntimePortals[key];
                // Signed-in portals are left as they are; only anonymous entries are retried.
                if (signedOutPortal.User != null)
                    continue;

                // Recreating the portal lets any credential now in the cache sign it in without a
                // prompt.
                var signInPortal = await CreateRuntimePortalAsync(signedOutPortal.Uri, CancellationToken.None);
                // If the new portal is still anonymous, the existing entry is kept.
                if (signInPortal?.User == null)
                    continue;

                _sessionRuntimePortals[key] = signInPortal;
                // Pushes the signed-in state to the matching connection in Portals.
                await UpdateAfcPortal(signInPortal);
            }
        }

        internal void RemovePortal(AfcPortal afcPortal)
        {
            // Lookup is by reference, so a different instance with the same URL is not removed.
            var portal = Portals.FirstOrDefault(x => x == afcPortal);
            if (portal == null)
                return;

            // Signs out before removal so the portal's credentials do not outlive its entry in the
            // list.
            portal.SignOutForRemoval();
            Portals.Remove(portal);

            Notify(nameof(ContainsArcGISOnline));

            // The last remaining portal becomes current, or a fresh ArcGIS Online connection is
            // added, so a current portal always exists.
            CurrentPortal = Portals.Any() ? Portals.Last() : CreateAgolAfcPortal();
        }

        private static string GetPortalSelfUrl(string url)
        {
            url = GetSignInUrl(url);
            url = url.TrimEnd('/');
            url += "/portals/self?f=json";
            return url;
        }

        private static async Task<bool> IsPublicAccessPortal(string url, CancellationToken cancellationToken)
        {
            var handler = new HttpClientHandler();
            var request = new HttpRequestMessage(HttpMethod.Get, GetPortalSelfUrl(url));
            var httpClient = new HttpClient(handler);
            try
            {
                var response = await httpClient.SendAsync(request, cancellationToken);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var jResponse = JObject.Parse(await response.Content.ReadAsStringAsync());
                    if (jResponse != null)
                    {
                        var access = jResponse["access"];
                        // A response with no "access" field counts as public; any other value,
                        // such as "private", does not.
                        return access == null || string.Compare($"{access}", "public", StringComparison.OrdinalIgnoreCase) == 0;
                    }
                }
            }
            catch (Exception)
            {
                // Network errors, cancellation and bad JSON count as not public, which sends
                // callers to the login path.
                return false;
            }
            finally
            {
                handler.Dispose();
                httpClient.Dispose();
            }
            // Non-200 responses also count as not public.
            return false;
        }

        private static async Task<bool> IsUsingHttpsPortal(string url, CancellationToken cancellationToken)
        {
            var handler = new HttpClientHandler();
            var request = new HttpRequestMessage(HttpMethod.Get, GetPortalSelfUrl(url));
            var httpClient = new HttpClient(handler);
            try
            {
                var response = await httpClient.SendAsync(request, cancellationToken);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var jResponse = JObject.Parse(await response.Content.ReadAsStringAsync());
                    if (jResponse != null)
                    {
                        var allSSL = jResponse["allSSL"];
                        // True only when the portal reports "allSSL" as true; a missing field
                        // means plain http is kept.
                        return allSSL != null && allSSL.Value<bool>();
                    }
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                handler.Dispose();
                httpClient.Dispose();
            }
            // Any failure leaves the URL scheme unchanged.
            return false;
        }

        private static void SetupAuthentication()
        {
            // Accept HTTP100 - must also set on the app.config
            ServicePointManager.Expect100Continue = true;

            // Setup SSL certificate validation callback - note must be set before using the AuthenticationManager API
            ServicePointManager.ServerCertificateValidationCallback =
                ValidateServerCertificate;

            // ArcGIS Portal now requires TLS 1.1 or 1.2 in order to authenticate
            // The lower TLS1.0 will no longer be supported - must also set on the app.config
            ServicePointManager.SecurityProtocol |=
                SecurityProtocolType.Tls |
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;

            // Setup authentication UI
            AuthenticationManager.Current.ChallengeHandler =
                new AfcChallengeHandler(Dispatcher.CurrentDispatcher);

            // Setup authentication configuration for OAuth. 
            AuthenticationManager.Current.OAuthAuthorizeHandler =
                new OAuthAuthorizeHandler();

            // Load any cached credentials into the AuthenticationManager
            try
            {
                // Loads previously saved credentials so portals can sign in without prompting;
                // errors are ignored so startup continues.
                CredentialCacheManager.LoadCachedCredentialsAsync();
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        private void AddSessionRuntimePortal(ArcGISPortal runtimePortal)
        {
            var signInUrl = GetSignInUrl(runtimePortal.Uri.ToString());
            // Replaces any existing entry, so the latest portal object for a sign-in URL wins.
            if (_sessionRuntimePortals.ContainsKey(signInUrl))
                _sessionRuntimePortals.Remove(signInUrl);
            _sessionRuntimePortals.Add(signInUrl, runtimePortal);
        }

        private void RemoveSessionRuntimePortal(ArcGISPortal runtimePortal)
        {
            var signInUrl = GetSignInUrl(runtimePortal.Uri.ToString());
            // Removing a URL that is not cached does nothing.
            if (_sessionRuntimePortals.ContainsKey(signInUrl))
                _sessionRuntimePortals.Remove(signInUrl);
        }

        private void RemoveSessionRuntimePortal(string portalUri)
        {
            // Accepts a raw URL string and normalizes it to the same key form as the ArcGISPortal
            // overload.
            var signInUrl = GetSignInUrl(portalUri);
            if (_sessionRuntimePortals.ContainsKey(signInUrl))
                _sessionRuntimePortals.Remove(signInUrl);
        }

        private bool IsSessionPortalSignedIn(string portalUri)
        {
            var signInUrl = GetSignInUrl(portalUri);
            // True only when a cached portal exists for the URL and has a signed-in user.
            return _sessionRuntimePortals.TryGetValue(signInUrl, out var portal) && 
                   portal.User != null;
        }

        private async Task UpdateAfcPortal(ArcGISPortal runtimePortal)
        {
            // find the AfcPortal within the current list of portals
            var signInUrl = GetSignInUrl(runtimePortal.Uri.ToString());
            // Matches by sign-in URL, so the connection is found regardless of how its URL was
            // written.
            var afcPortal = Portals.FirstOrDefault(p => p.SignInUrl == signInUrl);
            if (afcPortal == null)
                return;
            // Connections already signed in are not reinitialized, so their current state is kept.
            if (!afcPortal.IsSignedIn)
                await afcPortal.InitializeFromRuntimePortal(runtimePortal);
        }
    }
}
