using System;
using System.Security.Cryptography.X509Certificates;
using ArcGISForCad.Authentication;

namespace ArcGISForAutoCAD.Services
{
  internal partial class AfaCredentialService
  {
    /// <summary>
    /// Lets the user pick one certificate from the collection; a cancelled pick gives a result
    /// without a certificate. The remember option is passed through unchanged.
    /// </summary>
    private readonly Func<X509Certificate2Collection, string, bool, AfcAuthenticationResult> _selectCertificateFromCollection =
      (certificates, portalUrl, remember) =>
      {
        var chosen = X509Certificate2UI.SelectFromCollection(certificates, portalUrl, portalUrl, X509SelectionFlag.SingleSelection);
        return new AfcAuthenticationResult(chosen.Count > 0 ? chosen[0] : null, remember);
      };

    /// <summary>
    /// Asks the user for a login to the address; a dismissed dialog gives null.
    /// </summary>
    private readonly Func<string, bool, AfcAuthenticationResult> _getNetworkCredentialFromUser =
      (url, remember) =>
      {
        WindowsCredentialsUi.GetCredentialsVistaAndUp(url, url, out var credential);
        return credential == null ? null : new AfcAuthenticationResult(credential, remember);
      };
  }
}
