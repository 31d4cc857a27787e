using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ArcGISForCad.App;
using ArcGISForCad.Authentication.Views;
using Esri.ArcGISRuntime.Security;

namespace ArcGISForCad.Authentication
{
    internal static class TokenAuthorizeHandler
    {
        /// <summary>
        /// Asks the user for a login and gets a token for it from the server; a cancelled dialog
        /// gives null.
        /// </summary>
        internal static async Task<Credential> GetTokenCredentialAsync(CredentialRequestInfo requestInfo)
        {
            var login = await AskOnUIThread(requestInfo.ServiceUri);
            return login == null
                ? null
                : await AuthenticationManager.Current.GenerateCredentialAsync(requestInfo.ServiceUri, login.UserName, login.Password);
        }

        private static Task<System.Net.NetworkCredential> AskOnUIThread(Uri serviceUri)
        {
            var tcs = new TaskCompletionSource<System.Net.NetworkCredential>();
            var thread = new Thread(() =>
            {
                var signIn = new SignInDialog(serviceUri.GetLeftPart(UriPartial.Path), AuthenticationType.Token)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ShowInTaskbar = false,
                    Topmost = true
                };
                AfcSession.CurrentSession.SetWindowHost(signIn);
                signIn.ShowDialog();
                tcs.SetResult(signIn.NetworkCredential);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tcs.Task;
        }
    }
}
