using ArcGISForCad.Resources.Localization;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ArcGISForCad.App;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Security;

namespace ArcGISForCad.Authentication
{
    class ProxyCredentialHandler
    {
        /// <summary>
        /// A cached proxy credential is returned without prompting but is first installed as the
        /// process-wide default web proxy.
        /// </summary>
        internal static async Task<ProxyCredential> GetProxyCredentialAsync(CredentialRequestInfo requestInfo)
        {
            // Check cache for Proxy Credentials
            var proxyCredential = CredentialHelper.FindProxyCredential(requestInfo) as ProxyCredential;

            // Set DefaultWebProxy if ProxyCredential exists
            if (proxyCredential != null)
            {
                // Replaces the global default proxy, affecting every later WebRequest in the
                // process.
                WebRequest.DefaultWebProxy = new WebProxy
                {
                    Address = requestInfo.ProxyServiceUri,
                    Credentials = proxyCredential.Credentials
                };
            }

            // Return ProxyCredential or ask user for it
            return proxyCredential ?? await GetProxyCredentialFromUserAsync(requestInfo);
        }

        /// <summary>
        /// A dedicated thread is used because the prompt blocks until the user responds.
        /// </summary>
        private static Task<ProxyCredential> GetProxyCredentialFromUserAsync(CredentialRequestInfo requestInfo)
        {
            // Creating a TaskCompletionSource to represent an (intrinsically asynchronous) operation
            TaskCompletionSource<ProxyCredential> tcs = new TaskCompletionSource<ProxyCredential>();

            // Showing UI needs to be done from an STA thread.
            // Using a different thread vs. Dispatcher, because this thread will be blocked until user authentication
            Thread thread = new Thread(() =>
            {
                // Display UI and get results.
                ProxyCredential cred = AuthorizeOnUIThread(requestInfo.ProxyServiceUri);

                // Return credentials to be used by authentication manager
                tcs.SetResult(cred);
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }

        /// <summary>
        /// Authorize the user on the UI thread and return a new set of ProxyCredentials
        /// </summary>
        /// <param name="proxyServiceUri">Proxy</param>
        /// <returns>New proxy credentials</returns>
        private static ProxyCredential AuthorizeOnUIThread(Uri proxyServiceUri)
        {
            try
            {
                // Prompt for credentials
                NetworkCredential credential = null;
                // Any exception, such as a cancelled prompt, leads to the null return below.
                WindowsCredentialsUi.GetCredentialsVistaAndUp(Strings.Authentication_UI_ProxyCredentialsRequired, proxyServiceUri.AbsoluteUri, out credential);

                // Installs the entered credential as the global proxy before returning it.
                WebRequest.DefaultWebProxy = new WebProxy
                {
                    Address = proxyServiceUri,
                    Credentials = credential
                };

                // Create new proxy credentials
                return new ProxyCredential(proxyServiceUri, "", credential);
            }
            catch
            {
                return null;
            }
        }
    }
}
