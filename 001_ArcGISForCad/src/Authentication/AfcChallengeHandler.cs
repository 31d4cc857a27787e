/*
 * Supplies credentials to the ArcGIS Runtime when a request is challenged. CreateCredentialAsync
 * handles one challenge at a time under a shared lock, returns an existing credential when one is
 * found, and probes the service to reject unusable requests. It then picks a handler by
 * authentication type and can add the result to the credential cache. For token challenges,
 * RequestSupportsOAuthAsync chooses between OAuth and plain token sign-in and may register a new
 * OAuth configuration. A static map, shared by every instance and keyed by the service URI without
 * its query, holds SignInInfo records of attempts and errors per service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;
using ArcGISForCad.App;
using ArcGISForCad.Portal;
using Esri.ArcGISRuntime.Security;
using AuthenticationManager = Esri.ArcGISRuntime.Security.AuthenticationManager;

namespace ArcGISForCad.Authentication
{
    public class AfcChallengeHandler : IChallengeHandler
    {
        #region Private Fields

        private const int MaxAttemptCount = 3;
        private readonly Dispatcher _dispatcher;
        private CredentialSaveOption _credentialSaveOption;
        private static readonly Dictionary<string, SignInInfo> SignInInfos = new Dictionary<string, SignInInfo>();

        #endregion Private Fields

        #region Public Constructors

        public AfcChallengeHandler(Dispatcher dispatcher)
        {
            this._dispatcher = dispatcher;
            // Starting at Unselected means CreateCredentialAsync caches nothing until a caller
            // sets the option to Selected.
            this.CredentialSaveOption = CredentialSaveOption.Unselected;
        }

        #endregion Public Constructors

        #region Public Properties

        public bool AllowSaveCredentials { get; set; }

        public CredentialSaveOption CredentialSaveOption
        {
            get => this._credentialSaveOption;
            set => this._credentialSaveOption = value;
        }

        #endregion Public Properties

        #region Public Methods

        public void ClearCredentialsCache()
        {
            CredentialCacheManager.RemoveAllCredentials();
        }

        /// <summary>
        /// A null return means no credential was produced, whether from an invalid request, a
        /// failed handler or any exception.
        /// </summary>
        public virtual async Task<Credential> CreateCredentialAsync(CredentialRequestInfo requestInfo)
        {
            try
            {
                // The lock is held across the whole exchange, including any sign-in prompts in the
                // handlers, so concurrent challenges run strictly one after another. The using
                // block releases it even when an exception escapes.
                using (await CredentialHelper.SSignInChallengeLock.LockAsync())
                {
                    // This check sits inside the try, so the catch below turns a null request into
                    // a null return instead of an exception for the caller.
                    if (requestInfo == null)
                    {
                        throw new ArgumentNullException(nameof(CredentialRequestInfo));
                    }

                    // Can be null for a server the AuthenticationManager does not know. The Token
                    // branch guards with ?. and RequestSupportsOAuthAsync returns false in that
                    // case.
                    var serverInfo = AuthenticationManager.Current.FindServerInfo(requestInfo.ServiceUri);

                    // Check if there's an existing credential and return it.
                    if (CredentialHelper.TryFindExistingCredential(requestInfo, serverInfo, out Credential credential))
                    {
                        return credential;
                    }

                    // Before we go further, we just ensure that our current RequestInfo is valid.
                    if (!await this.IsValidRequestInfo(requestInfo))
                    {
                        return null;
                    }

                    // Some of our (2D/3D) services use "PKI" authentication, but don't give us the right RequestInfo so we need to update it.
                    if (CredentialHelper.IsCustomPkiServerRequest(requestInfo.ServiceUri))
                    {
                        // Overwriting the type before the switch routes such requests to the
                        // certificate handler, whatever type the runtime reported.
                        requestInfo.AuthenticationType = AuthenticationType.Certificate;
                    }

                    switch (requestInfo.AuthenticationType)
                    {
                        case AuthenticationType.Certificate:
                            credential = await CertificateHandler.GetCertificateCredentialAsync(requestInfo);
                            break;

                        case AuthenticationType.NetworkCredential:
                            credential = await NetworkCredentialHandler.GetNetworkCredentialAsync(requestInfo);
                            break;

                        case AuthenticationType.Token:
                            if (await this.RequestSupportsOAuthAsync(requestInfo))
                            {
                                // When the server has an owning portal, OAuth sign-in goes against
                                // that portal's sign-in URI. Otherwise the service URI itself is
                                // used.
                                credential = await OAuthAuthorizeHandler.GetOAuthCredentialAsync(
                                    serverInfo?.OwningSystemUri != null ? PortalManager.GetSignInUri(serverInfo.OwningSystemUri) : requestInfo.ServiceUri,
                                    requestInfo.GenerateTokenOptions);
                            }
                            else
                            {
                                credential = await TokenAuthorizeHandler.GetTokenCredentialAsync(requestInfo);
                            }
                            break;

                        case AuthenticationType.Proxy:
                            credential = await ProxyCredentialHandler.GetProxyCredentialAsync(requestInfo);
                            break;

                        default:
                            // Any type not listed above falls back to token sign-in.
                            credential = await TokenAuthorizeHandler.GetTokenCredentialAsync(requestInfo);
                            break;
                    }

                    // Only credentials produced in this pass are cached. A credential found by the
                    // earlier lookup has already returned.
                    if (this.CredentialSaveOption == CredentialSaveOption.Selected)
                    {
                        CredentialCacheManager.AddCredential(credential);
                    }

                    return credential;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Checks run from cheapest to costliest: this server's own token type, then any server
        /// with the same owning portal, and last a network query to the portal itself.
        /// </summary>
        internal async Task<bool> RequestSupportsOAuthAsync(CredentialRequestInfo requestInfo)
        {
            var serverInfo = AuthenticationManager.Current.FindServerInfo(requestInfo.ServiceUri);
            if (serverInfo == null || requestInfo.AuthenticationType != AuthenticationType.Token)
            {
                return false;
            }

            // We might already have a matching OAuth configurations for the service URI.
            if (serverInfo.TokenAuthenticationType == TokenAuthenticationType.OAuthImplicit 
                || serverInfo.TokenAuthenticationType == TokenAuthenticationType.OAuthClientCredentials
                || serverInfo.TokenAuthenticationType == TokenAuthenticationType.OAuthAuthorizationCode)
            {
                 return true;
            }

            // See if there is an existing configuration on the same server.
            // If no configuration exists the service URI, we should attempt
            // to get the OAuth info by stripping down to the portal's context,
            // and then attempting requests against the well-known paths
            // (i.e. /sharing/rest/info and /sharing/rest/oauth2/...) when we switch
            // to a configuration-less model.
            if (serverInfo.OwningSystemUri != null)
            {
                if (AuthenticationManager.Current.ServerInfos
                .Where(s => SameOwningSystem(s, serverInfo))
                .Any(s =>
                    s.TokenAuthenticationType == TokenAuthenticationType.OAuthImplicit
                    || s.TokenAuthenticationType == TokenAuthenticationType.OAuthClientCredentials
                    || s.TokenAuthenticationType == TokenAuthenticationType.OAuthAuthorizationCode))
                {
                    return true;
                }

                var portalUrl = PortalManager.GetSignInUrl(serverInfo.OwningSystemUri.OriginalString);

                if (await PortalManager.SupportsOAuth(portalUrl))
                {
                    // Built from the portal sign-in URL and the application's redirect URI, with
                    // three zero-length TimeSpan arguments.
                    var configuration = new OAuthUserConfiguration(
                        new Uri(portalUrl),
                        "YOUR_OAUTH_CLIENT_ID",
                        AfcEnvironment.AfaRedirectUri,
                        null,
                        new TimeSpan(), new TimeSpan(), new TimeSpan(),
                        true,
                        UserInterfaceStyle.Default,
                        false);

                    AuthenticationManager.Current.OAuthUserConfigurations.Add(configuration);

                    return true;
                }
            }

            // Reached when there is no owning portal or the portal reports no OAuth support.
            return false;
        }

        /// <summary>
        /// Rejects a request only for an empty service URI, a host name that cannot be resolved, or
        /// a URL that CredentialHelper.IsFakePkiRequestUrl flags. Proxy requests skip the network
        /// probe.
        /// </summary>
        internal async Task<bool> IsValidRequestInfo(CredentialRequestInfo requestInfo)
        {
            if (string.IsNullOrEmpty(requestInfo.ServiceUri.OriginalString))
            {
                return false;
            }

            if (requestInfo.AuthenticationType == AuthenticationType.Proxy)
            {
                return true;
            }

            // A blocking probe whose response is disposed unread; it exists to surface name
            // resolution failures. Other errors, such as a 401 from a secured service, are
            // swallowed, and any error response is disposed so its connection is freed.
            var wr = WebRequest.Create(requestInfo.ServiceUri);
            try
            {
                using (var webResponse = wr.GetResponse())
                {
                }
            }
            catch (WebException we) when (we.Status == WebExceptionStatus.NameResolutionFailure)
            {
                // If the service URL is invalid the response will return WebException with WebExceptionStatus.NameResolutionFailure
                // We should ignore that.
                return false;
            }
            catch (Exception e)
            {
                (e as WebException)?.Response?.Dispose();
            }

            return !await CredentialHelper.IsFakePkiRequestUrl(requestInfo);
        }

        /// <summary>
        /// Returns the recorded info for the service path, or a fresh one with zero attempts and no
        /// error. The fresh one is not stored unless it is passed to RecordSignInInfo.
        /// </summary>
        internal static SignInInfo GetSignInInfo(CredentialRequestInfo info)
        {
            var left = info.ServiceUri.GetLeftPart(UriPartial.Path);
            if (SignInInfos.ContainsKey(left))
            {
                return SignInInfos[left];
            }

            return new SignInInfo(info);
        }

        /// <summary>
        /// True only when the recorded error for that path is a cancellation. An unknown path or a
        /// null error gives false.
        /// </summary>
        internal static bool IsUserCanceled(Uri uir)
        {
            var left = uir.GetLeftPart(UriPartial.Path);
            if (SignInInfos.ContainsKey(left))
            {
                return IsCanceledException(SignInInfos[left].Error);
            }

            return false;
        }

        /// <summary>
        /// Replaces any earlier record for the same path, so the latest sign-in state wins.
        /// </summary>
        internal static void RecordSignInInfo(SignInInfo info)
        {
            var left = info.RequestInfo.ServiceUri.GetLeftPart(UriPartial.Path);
            SignInInfos[left] = info;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Needs /rest/services, in any case, somewhere after the first character; otherwise
        /// returns null.
        /// </summary>
        private static string GetResourceName(string url)
        {
            if (url.IndexOf("/rest/services", StringComparison.OrdinalIgnoreCase) <= 0)
            {
                return null;
            }

            return GetSuffix(url);
        }

        private static string GetSuffix(string url)
        {
            url = Regex.Replace(url, "http.+/rest/services/?", "", RegexOptions.IgnoreCase);

            url = Regex.Replace(url,
                "(/(MapServer|GeocodeServer|GPServer|GeometryServer|ImageServer|NAServer|FeatureServer|GeoDataServer|GlobeServer|MobileServer|GeoenrichmentServer)).*",
                "$1",
                RegexOptions.IgnoreCase);
            return url;
        }

        /// <summary>
        /// TaskCanceledException derives from OperationCanceledException, so the second test alone
        /// covers both. Only one level of InnerException is examined, and only for
        /// TaskCanceledException.
        /// </summary>
        private static bool IsCanceledException(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            if (ex is TaskCanceledException || ex is OperationCanceledException)
            {
                return true;
            }

            return ex.InnerException is TaskCanceledException;
        }

        /// <summary>
        /// After https: is rewritten to http:, the scheme alone never makes the URIs differ. The
        /// rest must match exactly, with case, and a missing URI on either side means no match.
        /// </summary>
        private static bool SameOwningSystem(ServerInfo info1, ServerInfo info2)
        {
            var str1 = info1.OwningSystemUri?.OriginalString;
            var str2 = info2.OwningSystemUri?.OriginalString;

            if (str1 == null || str2 == null)
            {
                return false;
            }

            str1 = str1.Replace("https:", "http:");
            str2 = str2.Replace("https:", "http:");
            return str1 == str2;
        }

        #endregion Private Methods
    }

    internal class SignInInfo
    {
        #region Internal Constructors

        public SignInInfo(CredentialRequestInfo info)
        {
            RequestInfo = info;
            // Goes through the Error setter, so ErrorTime is stamped at construction too.
            Error = null;
            AttemptCount = 0;
        }

        #endregion Internal Constructors

        #region Public Properties

        public int AttemptCount { get; private set; }

        /// <summary>
        /// Setting any value, null included, stamps ErrorTime with the local clock.
        /// </summary>
        public Exception Error
        {
            get => _error;
            set
            {
                _error = value;
                ErrorTime = DateTime.Now;
            }
        }

        public DateTime ErrorTime { get; private set; }

        /// <summary>
        /// Each non-null credential counts as one more attempt, and null resets the count. Three
        /// credentials in a row give AttemptCount 3; setting null then gives 0.
        /// </summary>
        public Credential LastCredential
        {
            get => _lastCredential;
            set
            {
                if (value == null)
                {
                    AttemptCount = 0;
                }
                else
                {
                    AttemptCount++;
                }

                _lastCredential = value;
            }
        }

        public CredentialRequestInfo RequestInfo { get; }

        #endregion Public Properties

        #region Private Fields

        private Exception _error;
        private Credential _lastCredential;

        #endregion Private Fields
    }
}
