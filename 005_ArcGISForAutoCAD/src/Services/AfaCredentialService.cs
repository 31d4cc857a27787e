/*
 * Exposes AutoCAD credential prompts to shared code as ICredentialService delegates: one picks a
 * certificate from an X509 collection, the other asks the user for a network credential.
 */
using System;
using ArcGISForCad.Authentication;
using ArcGISForCad.Common;
using ArcGISForCad.Rest;
using ArcGISForCad.Services;
using Autodesk.AutoCAD.ApplicationServices;
using static System.String;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ArcGISForAutoCAD.Services
{
  internal partial class AfaCredentialService : ICredentialService
  {
    public static AfaCredentialService Instance => new Lazy<AfaCredentialService>().Value;

    /// <summary>
    /// Each property returns the delegate stored in its backing field, and callers invoke it to get
    /// an AfcAuthenticationResult.
    /// </summary>
    public Func<System.Security.Cryptography.X509Certificates.X509Certificate2Collection, string, bool, AfcAuthenticationResult> SelectCertificateFromCollection => _selectCertificateFromCollection;

    public Func<string, bool, AfcAuthenticationResult> GetNetworkCredentialFromUser => _getNetworkCredentialFromUser;
  }
}
