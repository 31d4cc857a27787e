// Stand-in for the map runtime: HTTP handler and security (credentials, servers, challenges); requests go over HttpClient to the URL given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Security;
using Newtonsoft.Json.Linq;

namespace Esri.ArcGISRuntime.Http
{
    /// <summary>Sends requests as given, adding the token of a known credential for the server asked.</summary>
    public class ArcGISHttpMessageHandler : HttpClientHandler
    {
        private bool _sent;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri != null) await Security.AuthenticationManager.Current.LearnServerAsync(request.RequestUri).ConfigureAwait(false);
            switch (request.RequestUri == null ? null : Security.AuthenticationManager.Current.FindCredential(request.RequestUri))
            {
                case TokenCredential token when !string.IsNullOrEmpty(token.Token):
                    request.Headers.TryAddWithoutValidation("X-Esri-Authorization", "Bearer " + token.Token);
                    break;
                // A handler takes its network credentials and certificates only before its first request.
                case ArcGISNetworkCredential network when Credentials == null && !_sent:
                    Credentials = network.Credentials;
                    break;
                case CertificateCredential certificate when !_sent:
                    ClientCertificates.Add(certificate.ClientCertificate);
                    break;
            }
            _sent = true;
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>An error that a service answered, with its code.</summary>
    public class ArcGISWebException : Exception
    {
        public ArcGISWebException(string message, int code, Exception innerException = null) : base(message, innerException) { Code = code; }
        public int Code { get; }
    }
}

namespace Esri.ArcGISRuntime.Security
{
    public enum AuthenticationType { Token, NetworkCredential, Certificate, Proxy }

    public enum TokenAuthenticationType { ArcGISToken, OAuthImplicit, OAuthAuthorizationCode, OAuthClientCredentials }

    public enum UserInterfaceStyle { Default }

    public abstract class Credential
    {
        protected Credential(Uri serviceUri) { ServiceUri = serviceUri; }
        public Uri ServiceUri { get; }
    }

    public class TokenCredential : Credential
    {
        internal TokenCredential(Uri serviceUri, string userName, string token, DateTimeOffset? expirationDate) : base(serviceUri)
        {
            UserName = userName; Token = token; ExpirationDate = expirationDate;
        }

        public string UserName { get; }
        public string Token { get; }
        public DateTimeOffset? ExpirationDate { get; }
    }

    public class ArcGISNetworkCredential : Credential
    {
        public ArcGISNetworkCredential(Uri serviceUri, NetworkCredential credentials) : base(serviceUri) { Credentials = credentials; }
        public NetworkCredential Credentials { get; }
    }

    public class ProxyCredential : Credential
    {
        public ProxyCredential(Uri proxyUri, string authenticationType, NetworkCredential credentials) : base(proxyUri)
        {
            AuthenticationType = authenticationType; Credentials = credentials;
        }

        public string AuthenticationType { get; }
        public NetworkCredential Credentials { get; }
    }

    public class CertificateCredential : Credential
    {
        public CertificateCredential(Uri serviceUri, X509Certificate2 clientCertificate) : base(serviceUri) { ClientCertificate = clientCertificate; }
        public X509Certificate2 ClientCertificate { get; }
    }

    public class GenerateTokenOptions { }

    public class CredentialRequestInfo
    {
        public Uri ServiceUri { get; set; }
        public AuthenticationType AuthenticationType { get; set; }
        public GenerateTokenOptions GenerateTokenOptions { get; set; }
        public Uri ProxyServiceUri { get; set; }
    }

    public class ServerInfo
    {
        public ServerInfo(Uri serverUri) { ServerUri = serverUri; }
        public Uri ServerUri { get; }
        public Uri OwningSystemUri { get; set; }
        public Uri TokenServiceUri { get; set; }
        public TokenAuthenticationType TokenAuthenticationType { get; set; }
    }

    public class OAuthUserConfiguration
    {
        public OAuthUserConfiguration(Uri portalUri, string clientId, Uri redirectUri, string culture, TimeSpan refreshTokenExpirationInterval,
            TimeSpan refreshTokenExchangeInterval, TimeSpan federatedTokenExpirationInterval, bool preferPrivateWebBrowserSession,
            UserInterfaceStyle userInterfaceStyle, bool showCancelButton)
        {
            // Only the portal URI, client ID and redirect URI are kept in this stub; the other
            // arguments are ignored, while the runtime keeps them as properties of the
            // configuration.
            PortalUri = portalUri; ClientId = clientId; RedirectUri = redirectUri;
        }

        public Uri PortalUri { get; }
        public string ClientId { get; }
        public Uri RedirectUri { get; }
    }

    public interface IChallengeHandler
    {
        Task<Credential> CreateCredentialAsync(CredentialRequestInfo requestInfo);
    }

    public class ChallengeHandler : IChallengeHandler
    {
        private readonly Func<CredentialRequestInfo, Task<Credential>> _create;
        public ChallengeHandler(Func<CredentialRequestInfo, Task<Credential>> create) { _create = create; }
        public Task<Credential> CreateCredentialAsync(CredentialRequestInfo requestInfo) => _create(requestInfo);
    }

    /// <summary>Shows the sign-in page of an OAuth authorize URL and returns the answer's parameters.</summary>
    public interface IOAuthAuthorizeHandler
    {
        Task<IDictionary<string, string>> AuthorizeAsync(Uri serviceUri, Uri authorizeUri, Uri callbackUri);
    }

    /// <summary>Keeps the known servers and credentials; a credential serves every URL under its service URL.</summary>
    public sealed class AuthenticationManager
    {
        public static AuthenticationManager Current { get; } = new AuthenticationManager();

        private readonly List<Credential> _credentials = new List<Credential>();
        private readonly List<ServerInfo> _servers = new List<ServerInfo>();

        public IChallengeHandler ChallengeHandler { get; set; }
        public IOAuthAuthorizeHandler OAuthAuthorizeHandler { get; set; }
        public IList<OAuthUserConfiguration> OAuthUserConfigurations { get; } = new List<OAuthUserConfiguration>();

        public IEnumerable<Credential> Credentials { get { lock (_credentials) return _credentials.ToList(); } }
        public IEnumerable<ServerInfo> ServerInfos { get { lock (_servers) return _servers.ToList(); } }

        private static bool Under(Uri uri, Uri root) =>
            root != null && uri.AbsoluteUri.StartsWith(root.AbsoluteUri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

        public void RegisterServer(ServerInfo serverInfo)
        {
            lock (_servers)
            {
                _servers.RemoveAll(s => s.ServerUri == serverInfo.ServerUri);
                _servers.Add(serverInfo);
            }
        }

        public ServerInfo FindServerInfo(Uri uri) =>
            uri == null ? null : ServerInfos.Where(s => Under(uri, s.ServerUri)).OrderByDescending(s => s.ServerUri.AbsoluteUri.Length).FirstOrDefault();

        /// <summary>
        /// Registers the server of a services URL (".../rest/services/..." or ".../rest/admin/...") when none is known for it, with
        /// the portal that owns it and its token service as its rest/info tells; a server that does not answer stays unknown.
        /// </summary>
        internal async Task LearnServerAsync(Uri uri)
        {
            var server = Regex.Match(uri.GetLeftPart(UriPartial.Path), @"^(https?://.+?)/rest/(services|admin)(/|$)", RegexOptions.IgnoreCase);
            if (!server.Success || FindServerInfo(uri) != null) return;
            try
            {
                using var client = new HttpClient();
                var info = JObject.Parse(await client.GetStringAsync(server.Groups[1].Value + "/rest/info?f=json").ConfigureAwait(false));
                var owner = (string)info["owningSystemUrl"];
                var tokens = (string)info.SelectToken("authInfo.tokenServicesUrl");
                RegisterServer(new ServerInfo(new Uri(server.Groups[1].Value))
                {
                    OwningSystemUri = string.IsNullOrEmpty(owner) ? null : new Uri(owner),
                    TokenServiceUri = string.IsNullOrEmpty(tokens) ? null : new Uri(tokens)
                });
            }
            catch (Exception) { }
        }

        public void AddCredential(Credential credential)
        {
            lock (_credentials)
            {
                _credentials.RemoveAll(c => c.ServiceUri == credential.ServiceUri && c.GetType() == credential.GetType());
                _credentials.Add(credential);
            }
        }

        public void RemoveCredential(Credential credential)
        {
            lock (_credentials) _credentials.Remove(credential);
        }

        /// <summary>The credential whose service URL is the longest prefix of the URL asked, or one at its server's owning system (the portal's own URL or one below it).</summary>
        public Credential FindCredential(Uri uri)
        {
            var owner = FindServerInfo(uri)?.OwningSystemUri;
            return Credentials.Where(c => Under(uri, c.ServiceUri) || (owner != null && (Under(owner, c.ServiceUri) || Under(c.ServiceUri, owner))))
                              .OrderByDescending(c => c.ServiceUri.AbsoluteUri.Length).FirstOrDefault();
        }

        /// <summary>A known credential for the request, else the one that the challenge handler makes, which is then kept.</summary>
        public async Task<Credential> GetCredentialAsync(CredentialRequestInfo requestInfo, bool retry)
        {
            var credential = retry ? null : FindCredential(requestInfo.ServiceUri);
            if (credential != null || ChallengeHandler == null) return credential;
            credential = await ChallengeHandler.CreateCredentialAsync(requestInfo).ConfigureAwait(false);
            if (credential != null) AddCredential(credential);
            return credential;
        }

        /// <summary>OAuth sign-in at a portal's sharing/rest URL: the authorize handler gets a code, which the portal's token endpoint exchanges.</summary>
        public async Task<Credential> GenerateCredentialAsync(Uri signInUri, GenerateTokenOptions options)
        {
            var baseUrl = signInUri.AbsoluteUri.TrimEnd('/');
            var config = OAuthUserConfigurations.LastOrDefault(c => baseUrl.StartsWith(c.PortalUri.AbsoluteUri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                         ?? throw new InvalidOperationException("No OAuth configuration for " + baseUrl);
            var authorize = new Uri($"{baseUrl}/oauth2/authorize?client_id={Uri.EscapeDataString(config.ClientId)}&response_type=code&redirect_uri={Uri.EscapeDataString(config.RedirectUri.AbsoluteUri)}");
            var answer = await OAuthAuthorizeHandler.AuthorizeAsync(signInUri, authorize, config.RedirectUri).ConfigureAwait(false);
            var token = await Rest.PostAsync(new Uri(baseUrl + "/oauth2/token"), new Dictionary<string, string>
            {
                { "client_id", config.ClientId }, { "grant_type", "authorization_code" }, { "code", answer["code"] }, { "redirect_uri", config.RedirectUri.AbsoluteUri }
            }).ConfigureAwait(false);
            var seconds = (long?)token["expires_in"];
            return new TokenCredential(signInUri, (string)token["username"], (string)token["access_token"],
                seconds.HasValue ? DateTimeOffset.UtcNow.AddSeconds(seconds.Value) : (DateTimeOffset?)null);
        }

        /// <summary>Asks the token service of the server (read from its rest/info when unknown) for a token.</summary>
        public async Task<Credential> GenerateCredentialAsync(Uri serviceUri, string userName, string password)
        {
            var tokenUri = FindServerInfo(serviceUri)?.TokenServiceUri;
            if (tokenUri == null)
            {
                var url = serviceUri.AbsoluteUri;
                var cut = (url.TrimEnd('/') + "/").IndexOf("/rest/", StringComparison.OrdinalIgnoreCase);
                var info = await Rest.GetAsync(new Uri((cut < 0 ? url.TrimEnd('/') : url.Substring(0, cut)) + "/rest/info")).ConfigureAwait(false);
                var tokenUrl = (string)info.SelectToken("authInfo.tokenServicesUrl") ?? throw new ArgumentException("The server does not issue tokens.", nameof(serviceUri));
                tokenUri = new Uri(tokenUrl);
            }
            var answer = await Rest.PostAsync(tokenUri, new Dictionary<string, string>
            {
                { "username", userName }, { "password", password }, { "client", "referer" }, { "referer", serviceUri.GetLeftPart(UriPartial.Authority) }
            }).ConfigureAwait(false);
            var expires = (long?)answer["expires"];
            return new TokenCredential(serviceUri, userName, (string)answer["token"],
                expires.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(expires.Value) : (DateTimeOffset?)null);
        }
    }
}
