/*
 * Contract for getting an ArcGIS Runtime Credential asynchronously on request.
 */
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Security;

namespace ArcGISForCad.Rest.Common
{
    public interface IPortalCredentialService
    {
        Task<Credential> RequestCredentialsAsync();
    }
}
