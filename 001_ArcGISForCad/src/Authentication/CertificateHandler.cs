using ArcGISForCad.App;
using Esri.ArcGISRuntime.Security;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Threading;

namespace ArcGISForCad.Authentication
{
    /// <summary>
    /// Supplies a certificate credential chosen from the current user's personal store.
    /// </summary>
    internal static class CertificateHandler
    {
        internal static Task<Esri.ArcGISRuntime.Security.CertificateCredential> GetCertificateCredentialAsync(CredentialRequestInfo requestInfo)
        {
            // The task completes with null when no certificate is chosen or selection fails, so
            // the caller can fall back to another sign-in method.
            TaskCompletionSource<CertificateCredential> tcs = new TaskCompletionSource<CertificateCredential>();

            // Certificates can only be accessed from an STA thread.
            Thread thread = new Thread(() =>
            {
                X509Certificate2 certificate = AuthorizeOnUIThread(requestInfo.ServiceUri.AbsoluteUri);
                if (certificate == null)
                {
                    tcs.SetResult(null);
                }
                else
                {
                    CertificateCredential cred = new CertificateCredential(requestInfo.ServiceUri, certificate);
                    tcs.SetResult(cred);
                }
            });

            // Certificate access and the selection dialog need an STA thread; the caller's thread
            // may not be one.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }

        /// <summary>
        /// Defines if the certificate is saved, as chosen in the challenge handler
        /// </summary>
        private static CredentialSaveOption _credentialSaveOption
        {
            get
            {
                // Falls back to Unselected when the active challenge handler is not an
                // AfcChallengeHandler.
                return (AuthenticationManager.Current.ChallengeHandler as AfcChallengeHandler)
                    ?.CredentialSaveOption
                    ?? CredentialSaveOption.Unselected;
            }
        }

        /// <summary>
        /// Authorize the user on the UI thread and return a new Certificate
        /// </summary>
        /// <param name="portalUrl">Portal Url</param>
        /// <returns>New known certificate</returns>
        private static X509Certificate2 AuthorizeOnUIThread(string portalUrl)
        {
            X509Store myStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                // Get all possible certificates that meet all of the below requirements
                myStore.Open(OpenFlags.OpenExistingOnly);

                // Filter for PivCards that can be used for client authentication (PivCards can only be used to sign)
                var clientAuthenticationCertificate1 = myStore?.Certificates
                                               ?.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, false)
                                               ?.Find(X509FindType.FindByApplicationPolicy, "1.3.6.1.5.5.7.3.2", false)
                                               ?.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                // Keeps only certificates holding a private key, since the chosen certificate must
                // sign.
                X509Certificate2Collection signingCertificates = new X509Certificate2Collection();
                foreach (X509Certificate2 certificate in clientAuthenticationCertificate1)
                {
                    // There must be a private key because the client certificate will sign the token
                    if (certificate.HasPrivateKey)
                    {
                        signingCertificates.Add(certificate);
                    }
                }

                // Show dialog
                bool save = _credentialSaveOption == CredentialSaveOption.Selected;
                // The dialog's remember option starts checked only when the user picked it before.
                var authenticationResult = AfcSession.CurrentSession.CredentialService.SelectCertificateFromCollection(signingCertificates, portalUrl, save);

                AfcChallengeHandler afcChallengeHandler = AuthenticationManager.Current.ChallengeHandler as AfcChallengeHandler;
                if (afcChallengeHandler != null)
                    afcChallengeHandler.CredentialSaveOption = authenticationResult.RememberCredential ? CredentialSaveOption.Selected : CredentialSaveOption.NotSelected;

                return authenticationResult.Certificate;
            }
            catch
            {
                // Any failure, including a missing store or a cancelled dialog, is reported as
                // null rather than thrown.
                return null;
            }
            finally
            {
                // Closes the store on every path, including the early return from the catch block.
                myStore?.Close();
            }
        }
    }
}
