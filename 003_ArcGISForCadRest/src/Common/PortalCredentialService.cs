/*
 * Adapts a caller-supplied delegate to IPortalCredentialService. The constructor rejects a null
 * delegate, and each RequestCredentialsAsync call invokes the delegate again and awaits its
 * credential, with nothing cached.
 */
using System;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Security;

namespace ArcGISForCad.Rest.Common
{
    public class PortalCredentialService : IPortalCredentialService
    {
        private Func<Task<Credential>> _credentialAction;

        public PortalCredentialService(Func<Task<Credential>> credentialAction)
        {
            _credentialAction = credentialAction ?? throw new ArgumentNullException(nameof(credentialAction));
        }

        public async Task<Credential> RequestCredentialsAsync()
        {
            return await _credentialAction.Invoke();
        }
    }
}
