using System;
using System.Net;
using System.Threading.Tasks;
using ArcGISForCad.App;

namespace ArcGISForCad.Common
{
    public static class HttpUtilities
    {
        /// <summary>
        /// The system proxy used for the portal, or null when requests go direct.
        /// </summary>
        public static Uri GetProxyAddress()
        {
            var proxy = WebRequest.DefaultWebProxy?.GetProxy(AfcEnvironment.AgolPath);
            return proxy == null || proxy == AfcEnvironment.AgolPath ? null : proxy;
        }

        /// <summary>
        /// True when requests go through a proxy that has no credentials yet.
        /// </summary>
        public static Task<bool> ProxyCredentialsMissing() =>
            Task.FromResult(GetProxyAddress() != null && WebRequest.DefaultWebProxy.Credentials == null);
    }
}
