using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Security;
using Newtonsoft.Json.Linq;

namespace ArcGISForCad.Authentication
{
    /// <summary>
    /// Finds and checks the credentials known to the runtime's authentication manager.
    /// </summary>
    public static class CredentialHelper
    {
        /// <summary>
        /// Lets one sign-in challenge run at a time, so the user is never asked twice at once.
        /// </summary>
        internal static readonly AsyncLock SSignInChallengeLock = new AsyncLock();

        /// <summary>
        /// A credential known for the request's address or for the portal owning its server.
        /// </summary>
        internal static bool TryFindExistingCredential(CredentialRequestInfo requestInfo, ServerInfo serverInfo, out Credential credential)
        {
            credential = TryFindExistingCredential(requestInfo.ServiceUri)
                         ?? (serverInfo?.OwningSystemUri == null ? null : TryFindExistingCredential(serverInfo.OwningSystemUri));
            return credential != null;
        }

        internal static Credential TryFindExistingCredential(Uri uri) => AuthenticationManager.Current.FindCredential(uri);

        internal static Credential FindProxyCredential(CredentialRequestInfo requestInfo) =>
            AuthenticationManager.Current.Credentials.OfType<ProxyCredential>().FirstOrDefault(c => c.ServiceUri == requestInfo.ProxyServiceUri);

        /// <summary>
        /// The token of the token credential that serves the address, or null.
        /// </summary>
        internal static string TryGetRawToken(Uri uri) => (TryFindExistingCredential(uri) as TokenCredential)?.Token;

        /// <summary>
        /// True when the server asks for a client certificate although the runtime did not say
        /// so; a server that cannot be asked counts as not PKI.
        /// </summary>
        internal static bool IsCustomPkiServerRequest(Uri uri)
        {
            try
            {
                return SecurityInfo.GetAfcAuthenticationType(uri.AbsoluteUri).Value == SecurityInfo.AfcAuthenticationType.Pki.Value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A certificate request to a server that does not use PKI.
        /// </summary>
        internal static Task<bool> IsFakePkiRequestUrl(CredentialRequestInfo requestInfo) =>
            Task.FromResult(requestInfo.AuthenticationType == AuthenticationType.Certificate && !IsCustomPkiServerRequest(requestInfo.ServiceUri));

        /// <summary>
        /// True when the server's token service gives a token for the network login; when asked
        /// to, the working credential is then kept by the authentication manager.
        /// </summary>
        internal static async Task<bool> CheckCredentialsAsync(ServerInfo info, ArcGISNetworkCredential credential, bool addWhenValid)
        {
            try
            {
                using var client = new HttpClient(new HttpClientHandler { Credentials = credential.Credentials });
                using var content = new FormUrlEncodedContent(new Dictionary<string, string> { { "request", "getToken" }, { "f", "json" } });
                using var response = await client.PostAsync(info.TokenServiceUri, content);
                var valid = response.IsSuccessStatusCode && JObject.Parse(await response.Content.ReadAsStringAsync())["token"] != null;
                if (valid && addWhenValid) AuthenticationManager.Current.AddCredential(credential);
                return valid;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a token for the user from the server of the address and keeps it for later
        /// requests. A refused login throws.
        /// </summary>
        public static async Task<bool> SignInWithPassword(Uri url, string userName, string password)
        {
            var credential = await AuthenticationManager.Current.GenerateCredentialAsync(url, userName, password);
            if (credential == null) return false;
            CredentialCacheManager.AddCredential(credential);
            return true;
        }
    }
}
