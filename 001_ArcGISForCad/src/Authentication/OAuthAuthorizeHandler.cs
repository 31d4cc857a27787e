using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using ArcGISForCad.WebView2;
using Esri.ArcGISRuntime.Security;

namespace ArcGISForCad.Authentication
{
    /// <summary>
    /// Shows the portal's OAuth sign-in page in a browser window and returns the parameters of
    /// the page it redirects to.
    /// </summary>
    public class OAuthAuthorizeHandler : IOAuthAuthorizeHandler
    {
        /// <summary>
        /// Signs in to the portal with OAuth, through the handler set on the authentication manager.
        /// </summary>
        internal static Task<Credential> GetOAuthCredentialAsync(Uri signInUri, GenerateTokenOptions options) =>
            AuthenticationManager.Current.GenerateCredentialAsync(signInUri, options);

        /// <summary>
        /// Closing the window cancels the task.
        /// </summary>
        public Task<IDictionary<string, string>> AuthorizeAsync(Uri serviceUri, Uri authorizeUri, Uri callbackUri)
        {
            var tcs = new TaskCompletionSource<IDictionary<string, string>>();
            var thread = new Thread(() =>
            {
                var browser = new Microsoft.Web.WebView2.Wpf.WebView2();
                var window = new Window { Title = serviceUri.Host, Width = 500, Height = 660, Content = browser, Topmost = true };
                browser.NavigationStarting += (s, e) =>
                {
                    if (!e.Uri.StartsWith(callbackUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase)) return;
                    e.Cancel = true;
                    var answer = new Uri(e.Uri);
                    var parameters = HttpUtility.ParseQueryString(answer.Query.TrimStart('?') + "&" + answer.Fragment.TrimStart('#'));
                    tcs.TrySetResult(parameters.AllKeys.Where(k => k != null).ToDictionary(k => k, k => parameters[k]));
                    window.Close();
                };
                window.Loaded += async (s, e) =>
                {
                    await browser.EnsureCoreWebView2Async(await AfcWebView2Environment.CreateAsync());
                    browser.Source = authorizeUri;
                };
                window.Closed += (s, e) => tcs.TrySetCanceled();
                window.ShowDialog();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tcs.Task;
        }
    }
}
