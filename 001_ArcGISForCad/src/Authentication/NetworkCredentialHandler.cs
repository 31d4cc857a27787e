using ArcGISForCad.App;
using ArcGISForCad.Authentication.Views;
using Esri.ArcGISRuntime.Security;
using AuthenticationManager = Esri.ArcGISRuntime.Security.AuthenticationManager;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ArcGISForCad.Authentication
{
    internal static class NetworkCredentialHandler
    {
        /// <summary>
        /// Tries the Windows login first and only prompts when it cannot obtain a token.
        /// </summary>
        internal async static Task<ArcGISNetworkCredential> GetNetworkCredentialAsync(CredentialRequestInfo requestInfo)
        {
            // Check cache for default NetworkCredentials for server
            ArcGISNetworkCredential cred = await GetDefaultNetworkCredentialsAsync(requestInfo);
            // A null from the prompt means the user gave no usable credential.
            return cred ?? await GetNetworkCredentialFromUserAsync(requestInfo);
        }

        /// <summary>
        /// Defines if the credential is saved, as chosen in the challenge handler
        /// </summary>
        private static CredentialSaveOption _credentialSaveOption
        {
            get
            {
                return (AuthenticationManager.Current.ChallengeHandler as AfcChallengeHandler)
                    ?.CredentialSaveOption
                    ?? CredentialSaveOption.Unselected;
            }
        }

        private static Task<ArcGISNetworkCredential> GetNetworkCredentialFromUserAsync(CredentialRequestInfo requestInfo)
        {
            // Creating a TaskCompletionSource to represent an (intrinsically asynchronous) operation
            TaskCompletionSource<ArcGISNetworkCredential> tcs = new TaskCompletionSource<ArcGISNetworkCredential>();

            // Get the server info and service name that requires authentication.
            ServerInfo info = AuthenticationManager.Current.FindServerInfo(requestInfo.ServiceUri);
            // Without server info, the prompt shows the service address without its query string.
            var serviceName = info?.ServerUri ?? new Uri(requestInfo.ServiceUri.GetLeftPart(UriPartial.Path));

            // Showing UI needs to be done from an STA thread.
            Thread thread = new Thread(() =>
            {
                // Display UI and get results.
                ArcGISNetworkCredential cred = AuthorizeOnUIThread(serviceName) as ArcGISNetworkCredential;

                // Return credentials to be used by authentication manager
                tcs.SetResult(cred);
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }

        /// <summary>
        /// Checks for cached default network credential using token service url provided by server info
        /// </summary>
        /// <param name="requestInfo">Credential request</param>
        /// <returns>ArcGISNetworkCredential if found</returns>
        private static async Task<ArcGISNetworkCredential> GetDefaultNetworkCredentialsAsync(CredentialRequestInfo requestInfo)
        {
            // A token service address from server info is required; servers without one never use
            // the default login.
            ServerInfo info = AuthenticationManager.Current.FindServerInfo(requestInfo.ServiceUri);

            // Must have a default network credential cache 
            NetworkCredential defCredential = CredentialCache.DefaultNetworkCredentials;

            // Token service can be retrieved from the server info
            Uri tokenServiceUri = info?.TokenServiceUri;

            // Credentials and token service must both be non-null
            if (defCredential == null || tokenServiceUri == null)
            {
                // Null lets the caller fall through to the interactive prompt.
                return null;
            }

            // Create a credential
            ArcGISNetworkCredential credential = new ArcGISNetworkCredential(
                info?.OwningSystemUri ?? requestInfo.ServiceUri,
                defCredential);

            // Check if the token can be generated using the login, owning system url, and the network credentials
            // If the credentials don't work, null credentials are returned so a different auth mechanism can be used
            return await CredentialHelper.CheckCredentialsAsync(info, credential, true) ? credential : null;
        }

        /// <summary>
        /// Authorize the user on the UI thread and return a new set of ArcGISNetworkCredentials
        /// </summary>
        /// <param name="serviceUri">Server being accessed</param>
        /// <returns>New arcgis network credential</returns>
        private static Credential AuthorizeOnUIThread(Uri serviceUri)
        {
            // Opens with the remember option as last chosen; CenterOwner needs the host window set
            // next.
            SignInDialog signIn = new SignInDialog(serviceUri.AbsoluteUri, AuthenticationType.NetworkCredential)
            {
                CredentialSaveOption = _credentialSaveOption,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Topmost = true
            };
            // Gives the modal dialog an owner so it centres over, and stays above, the host
            // window.
            AfcSession.CurrentSession.SetWindowHost(signIn);
            signIn.ShowDialog();

            var afcHandler = AuthenticationManager.Current.ChallengeHandler as AfcChallengeHandler;
            if (afcHandler != null)
                afcHandler.CredentialSaveOption = signIn.CredentialSaveOption;

            return signIn.Credential;
        }
    }
}
