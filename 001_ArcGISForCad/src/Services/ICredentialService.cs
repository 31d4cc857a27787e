using System;
using System.Security.Cryptography.X509Certificates;
using ArcGISForCad.Authentication;

namespace ArcGISForCad.Services
{
    /// <summary>
    /// Asks the user for credentials in the host.
    /// </summary>
    public interface ICredentialService
    {
        /// <summary>
        /// Lets the user choose a certificate for the given address; the flag offers to remember it.
        /// </summary>
        Func<X509Certificate2Collection, string, bool, AfcAuthenticationResult> SelectCertificateFromCollection { get; }
    }
}
