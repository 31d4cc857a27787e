/*
 * Carries the outcome of a sign-in prompt: which kind of credential the user gave, the credential
 * itself and whether to remember it. Each constructor fills one credential member and sets
 * AuthenticationType to match, so callers should branch on AuthenticationType and expect the other
 * credential members to be null. The certificate handler, for example, reads Certificate and
 * RememberCredential from the result of its selection dialog.
 */
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using ArcGISForCad.Authentication.Views;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Security;

namespace ArcGISForCad.Authentication
{
    public class AfcAuthenticationResult
    {
        public bool RememberCredential { get; set; }
        public SecureString UserName { get; set; }
        public SecureString Password { get; set; }
        public X509Certificate2 Certificate { get; set; }
        public NetworkCredential NetworkCredential { get; set; }
        public AuthenticationType AuthenticationType { get; set; }

        /// <summary>
        /// No constructor sets this, so it stays null unless it is assigned afterwards.
        /// </summary>
        public string ErrorMessage { get; set; }

        public AfcAuthenticationResult(X509Certificate2 certificate, bool rememberCredential)
        {
            Certificate = certificate;
            AuthenticationType = AuthenticationType.Certificate;
            RememberCredential = rememberCredential;
        }

        public AfcAuthenticationResult(SecureString username, SecureString password, bool rememberCredential)
        {
            UserName = username;
            Password = password;
            AuthenticationType = AuthenticationType.Token;
            RememberCredential = rememberCredential;
        }

        public AfcAuthenticationResult(NetworkCredential networkCredential, bool rememberCredential)
        {
            NetworkCredential = networkCredential;
            AuthenticationType = AuthenticationType.NetworkCredential;
            RememberCredential = rememberCredential;
        }
    }
}
