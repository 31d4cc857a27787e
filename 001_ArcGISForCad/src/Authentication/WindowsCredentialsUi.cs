using System.Net;
using ArcGISForCad.Authentication.Views;
using Esri.ArcGISRuntime.Security;

namespace ArcGISForCad.Authentication
{
    public static class WindowsCredentialsUi
    {
        /// <summary>
        /// Asks for a user name and password; credential is null when the user cancels.
        /// </summary>
        public static void GetCredentialsVistaAndUp(string caption, string message, out NetworkCredential credential)
        {
            var dialog = new SignInDialog(message, AuthenticationType.Proxy) { Title = caption, Topmost = true };
            dialog.ShowDialog();
            credential = dialog.NetworkCredential;
        }
    }
}
