/*
 * Works out how a server authenticates by sending a raw WinINet HEAD request and reading how it
 * fails or answers. The result is then mapped to an ArcGIS Runtime AuthenticationType.
 * GetAfcAuthenticationType opens a session, a connection and a request, relaxes the certificate
 * name check, and sends. Certificate errors on send mean PKI, while a reply goes to
 * CheckIfIwaOrBasic, which reads the status code and WWW-Authenticate header.
 * GetEsriAuthenticationType maps that result and, for a detected proxy, defers to the runtime's
 * portal login-type query. The probe blocks the calling thread, and exceptions inside it are
 * caught and reported as Unknown.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using ArcGISForCad.Common;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Security;

namespace ArcGISForCad.Authentication
{
    public static class SecurityInfo
    {
        #region Public Methods

        /// <summary>
        /// The WinINet probe runs synchronously on the calling thread before the first await.
        /// </summary>
        public static async Task<AuthenticationType> GetEsriAuthenticationType(string url)
        {
            var afcType = GetAfcAuthenticationType(url);

            // For a proxy result (value 4), the runtime's portal login-type query decides the type
            // instead.
            if (afcType.Value == AfcAuthenticationType.Proxy.Value)
            {
                return await GetRuntimeGuess(url);
            }

            //Network Credentials seems to work better for user/password (because the getLoginTypeAsync is failing for us).. 
            //PKI seems to work only when PortalLoginType gives us IWA... 
            switch (afcType.Value)
            {
                // The case labels are the Value numbers of Pki (1), Iwa (2) and HtppBasic (3).
                // Unknown (-1) and None (0) reach the default and become Token.
                case 1: //Pki:
                    return AuthenticationType.Certificate;

                case 2: //Iwa:
                    return AuthenticationType.NetworkCredential;

                case 3: //HttpBasic:
                    return AuthenticationType.NetworkCredential;

                default:
                    return AuthenticationType.Token;
            }
        }

        /// <summary>
        /// Translates the portal login type with the table below. Unknown, unlisted values and any
        /// exception, for instance from a malformed URL, all give Proxy.
        /// </summary>
        private static async Task<AuthenticationType> GetRuntimeGuess(string url)
        {
            try
            {
                PortalLoginType loginType = await ArcGISPortal.GetLoginTypeForUriAsync(new Uri(url));

                switch (loginType)
                {
                    case PortalLoginType.Iwa:
                        return AuthenticationType.Certificate;

                    case PortalLoginType.Pki:
                        return AuthenticationType.Token;

                    case PortalLoginType.UserNamePassword:
                        return AuthenticationType.NetworkCredential;

                    case PortalLoginType.Unknown:
                        return AuthenticationType.Proxy;

                    default:
                        return AuthenticationType.Proxy;
                }
            }
            catch
            {
                return AuthenticationType.Proxy;
            }
        }

        /// <summary>
        /// Returns Unknown when canonicalization, handle creation or URI parsing fails, Pki for the
        /// listed certificate errors on send, and otherwise whatever CheckIfIwaOrBasic reads from
        /// the reply. It is unsafe because it passes the address of a local uint to the option
        /// calls.
        /// </summary>
        public static unsafe AfcAuthenticationType GetAfcAuthenticationType(string url)
        {
            var result = AfcAuthenticationType.Unknown;

            var lastError = 0;
            var hInternetRoot = IntPtr.Zero;
            var hInternetHost = IntPtr.Zero;
            var hInternetRequest = IntPtr.Zero;
            try
            {
                // Serves as the output buffer's capacity, 128 × 1024 = 131072 characters, and is
                // passed by ref as its length. Only whether canonicalization succeeds matters,
                // since its output is never read.
                uint dwCanonFlags = 128 * 1024;
                var pszCanonicalizedUrl = new StringBuilder((int)dwCanonFlags);
                if (!InternetServices.InternetCanonicalizeUrlW(url, pszCanonicalizedUrl, ref dwCanonFlags, 0))
                {
                    return result;
                }

                // A relative or malformed URL throws here, and the catch turns it into Unknown.
                var uri = new Uri(url);
                var server = uri.Host;
                var port = uri.Port;

                // Session with agent string WinINet, access type 0 and no explicit proxy.
                hInternetRoot = InternetServices.InternetOpen("WinINet", 0, null, null, 0);

                if (hInternetRoot == IntPtr.Zero)
                {
                    lastError = Marshal.GetLastWin32Error();
                    return result;
                }

                // INTERNET_SERVICE_HTTP
                hInternetHost = InternetServices.InternetConnect(hInternetRoot, server, port, null, null, 3, 0, 0);

                if (hInternetHost == IntPtr.Zero)
                {
                    lastError = Marshal.GetLastWin32Error();
                    return result;
                }

                // INTERNET_FLAG_SECURE | INTERNET_FLAG_NO_AUTH | INTERNET_FLAG_IGNORE_CERT_DATE_INVALID | INTERNET_FLAG_IGNORE_CERT_CN_INVALID
                hInternetRequest = InternetServices.HttpOpenRequest(hInternetHost, "HEAD", uri.PathAndQuery, "HTTP/1.0", "", "", 0x843000, 0);
                if (hInternetRequest == IntPtr.Zero)
                {
                    lastError = Marshal.GetLastWin32Error();
                    return result;
                }

                uint dwFlags = 0;
                // Size in bytes of a uint, 4, used as the buffer length for both option calls.
                var dwBuffLen = (uint)Marshal.SizeOf(dwFlags);

                // INTERNET_OPTION_SECURITY_FLAGS
                if (InternetServices.InternetQueryOption(hInternetRequest, 31, new IntPtr(&dwFlags), ref dwBuffLen))
                {
                    // SECURITY_FLAG_IGNORE_CERT_CN_INVALID
                    dwFlags |= 0x1000;
                    // The current flags are read, the extra bit is ORed in and the value written
                    // back, so flags already set are kept. If the read fails, the request goes out
                    // with its defaults.
                    InternetServices.InternetSetOption(hInternetRequest, 31, new IntPtr(&dwFlags), dwBuffLen);
                }

                // A failed send carrying one of the certificate errors below is taken as PKI. Any
                // other failure leaves the result Unknown.
                var result2 = InternetServices.HttpSendRequest(hInternetRequest, null, 0, null, 0);
                if (!result2)
                {
                    lastError = Marshal.GetLastWin32Error();

                    if (lastError == InternetServices.InternetErrorCodeEnum.ErrorInternetInvalidCa.Value
                        || lastError == InternetServices.InternetErrorCodeEnum.ErrorInternetClientAuthCertNeeded.Value
                        || lastError == InternetServices.InternetErrorCodeEnum.ErrorInternetSecCertCnInvalid.Value
                        || lastError == InternetServices.InternetErrorCodeEnum.ErrorInternetSecCertDateInvalid.Value
                        || lastError == InternetServices.InternetErrorCodeEnum.ErrorInternetSecCertRevFailed.Value
                        || lastError == InternetServices.InternetErrorCodeEnum.ErrorInternetSecCertNoRev.Value
                        || lastError == InternetServices.InternetErrorCodeEnum.ErrorInternetSecCertErrors.Value
                        || lastError == InternetServices.InternetErrorCodeEnum.ErrorInternetClientAuthNotSetup.Value)
                    {
                        result = AfcAuthenticationType.Pki;
                    }
                }
                else
                {
                    // The send completed, so the server answered and its status and headers can be
                    // inspected.
                    result = CheckIfIwaOrBasic(hInternetRequest);
                }
            }
            catch (Exception)
            {
                result = AfcAuthenticationType.Unknown;
            }
            finally
            {
                // The finally also runs on every early return, closing each handle that was opened
                // and skipping those still zero.
                if (hInternetRoot != IntPtr.Zero)
                {
                    InternetServices.InternetCloseHandle(hInternetRoot);
                }

                if (hInternetHost != IntPtr.Zero)
                {
                    InternetServices.InternetCloseHandle(hInternetHost);
                }

                if (hInternetRequest != IntPtr.Zero)
                {
                    InternetServices.InternetCloseHandle(hInternetRequest);
                }
            }

            return result;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// 200 gives None and 407 gives Proxy. 401 gives HtppBasic and any other code Unknown,
        /// unless a Negotiate header turns either into Iwa.
        /// </summary>
        private static AfcAuthenticationType CheckIfIwaOrBasic(IntPtr hRequest)
        {
            var result = AfcAuthenticationType.Unknown;

            // Unmanaged buffers: 1024 bytes for header text and 4 bytes for the numeric status,
            // both freed in the finally.
            var responseHeaders = Marshal.AllocHGlobal(1024);
            long responseHeadersLength = 1024;
            var buffer1 = Marshal.AllocHGlobal(4);
            long buffer1Length = 4;

            try
            {
                long lIndex = 0;

                // HTTP_QUERY_STATUS_CODE | HTTP_QUERY_FLAG_NUMBER
                InternetServices.HttpQueryInfo(hRequest, 0x20000000 | 19, buffer1, ref buffer1Length, ref lIndex);

                // With the number flag, the buffer holds a 32-bit status that is read here as
                // UTF-16 text. 401 is 0x00000191, which reads as U+0191 followed by a terminator,
                // so the first character's code is 401. A status whose low 16 bits are zero reads
                // as an empty string; indexing it throws into the catch and gives Unknown.
                var statusCode = Marshal.PtrToStringUni(buffer1);
                if (statusCode == null)
                {
                    return result;
                }

                var code = Convert.ToUInt32(statusCode[0]);

                if (code == 200)
                {
                    return AfcAuthenticationType.None;
                }

                // The resource requires user authentication...
                if (code == 401)
                {
                    result = AfcAuthenticationType.HtppBasic;
                    // this could also be Basic Proxy Authentication, we could check if the www-authenticate header contains 'Basic' vs 'Proxy'
                }
                else if (code == 407)
                {
                    return AfcAuthenticationType.Proxy; // The requested proxy requires user authentication.
                }

                // Each pass queries the header from index 0, and the loop stops only when a query
                // returns false. A value counts as IWA only if it equals Negotiate exactly,
                // ignoring case.
                var continueChecking = true;
                do
                {
                    lIndex = 0;
                    // HTTP_QUERY_WWW_AUTHENTICATE
                    continueChecking = InternetServices.HttpQueryInfo(hRequest, 40, responseHeaders, ref responseHeadersLength, ref lIndex);
                    if (continueChecking)
                    {
                        var authString = Marshal.PtrToStringUni(responseHeaders);
                        if (authString != null && authString.Equals("Negotiate", StringComparison.InvariantCultureIgnoreCase))
                        {
                            //this could also be Ntlm Authentication, we could check if for "NTLM"
                            return AfcAuthenticationType.Iwa;
                        }
                    }
                }
                while (continueChecking);

                // HtppBasic for a 401, or Unknown for other codes, when no Negotiate value was
                // found.
                return result;
            }
            catch (Exception)
            {
                return AfcAuthenticationType.Unknown;
            }
            finally
            {
                Marshal.FreeHGlobal(responseHeaders);
                Marshal.FreeHGlobal(buffer1);
            }
        }

        #endregion Private Methods

        #region Public Enums and Structs

        /// <summary>
        /// Compared through Value. The parameterless constructor gives value 0, the same as None,
        /// with display name Unknown.
        /// </summary>
        public sealed class AfcAuthenticationType : Enumeration
        {
            #region Private Constructors

            public AfcAuthenticationType(int value, InsensitiveComparisonString displayName)
                : base(value, displayName)
            {
            }

            public AfcAuthenticationType()
                : base(0, "Unknown")
            {
            }

            #endregion Private Constructors

            #region Fields

            public static readonly AfcAuthenticationType Unknown = new AfcAuthenticationType(-1, nameof(Unknown));

            public static readonly AfcAuthenticationType None = new AfcAuthenticationType(0, nameof(None));

            public static readonly AfcAuthenticationType Pki = new AfcAuthenticationType(1, "PKI");

            public static readonly AfcAuthenticationType Iwa = new AfcAuthenticationType(2, "IWA");

            public static readonly AfcAuthenticationType HtppBasic = new AfcAuthenticationType(3, "HttpBasic");

            public static readonly AfcAuthenticationType Proxy = new AfcAuthenticationType(4, nameof(Proxy));

            #endregion Fields
        }

        #endregion Public Enums and Structs

        #region Private Classes

        /// <summary>
        /// Native WinINet entry points, plus the error codes that GetAfcAuthenticationType treats
        /// as certificate problems.
        /// </summary>
        private static class InternetServices
        {
            #region Public Enums and Structs

            //https://docs.microsoft.com/en-us/windows/desktop/WinInet/wininet-errors
            public sealed class InternetErrorCodeEnum : Enumeration
            {
                #region Private Constructors

                private InternetErrorCodeEnum(int value, InsensitiveComparisonString displayName)
                    : base(value, displayName)
                {
                }

                public InternetErrorCodeEnum()
                    : base(0, "Unknown")
                {
                }

                #endregion Private Constructors

                #region Fields

                /// <summary>
                /// Only Value is compared against GetLastWin32Error, so the display names play no
                /// part in detection.
                /// </summary>
                public static readonly InternetErrorCodeEnum Unknown = new InternetErrorCodeEnum(0, nameof(Unknown));

                // The CA is not trusted.
                public static readonly InternetErrorCodeEnum ErrorInternetInvalidCa = new InternetErrorCodeEnum(12045, "ERROR_INTERNET_INVALID_CA");

                //The client certificate has not been set up for SSL client authentication.
                public static readonly InternetErrorCodeEnum ErrorInternetClientAuthCertNeeded = new InternetErrorCodeEnum(12044, "ERROR_INTERNET_CLIENT_AUTH_CERT_NEEDED");

                //The CN of the certificate does not match
                public static readonly InternetErrorCodeEnum ErrorInternetSecCertCnInvalid = new InternetErrorCodeEnum(12038, "ERROR_INTERNET_SEC_CERT_CN_INVALID");

                //the certificate has expired or is not yet valid.
                public static readonly InternetErrorCodeEnum ErrorInternetSecCertDateInvalid = new InternetErrorCodeEnum(12037, "ERROR_INTERNET_SEC_CERT_DATE_INVALID");

                //unable to check revocation status.
                public static readonly InternetErrorCodeEnum ErrorInternetSecCertRevFailed = new InternetErrorCodeEnum(12057, nameof(Unknown));

                //Revocation Status Unknown
                public static readonly InternetErrorCodeEnum ErrorInternetSecCertNoRev = new InternetErrorCodeEnum(12056, nameof(Unknown));

                //generic SSL certificate error that is not mapped to one of the others.
                public static readonly InternetErrorCodeEnum ErrorInternetSecCertErrors = new InternetErrorCodeEnum(12055, nameof(Unknown));

                //The client is not authenticated for SSL
                public static readonly InternetErrorCodeEnum ErrorInternetClientAuthNotSetup = new InternetErrorCodeEnum(12046, nameof(Unknown));

                #endregion Fields
            }
            #endregion Public Enums and Structs

            #region Private Methods

            /// <summary>
            /// SetLastError lets callers read the failure code with Marshal.GetLastWin32Error right
            /// after a failed call.
            /// </summary>
            [DllImport("WinInet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern IntPtr HttpOpenRequest(IntPtr hConnect, string szVerb, string szUri, string szHttpVersion, string szReferer, string acceptType, int dwFlags, int dwContext);

            [DllImport("WinInet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern bool HttpQueryInfo(IntPtr hInternet, int dwInfoLevel, IntPtr lpBuffer, ref long lpBufferLength, ref long lpIndex);

            [DllImport("WinInet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern bool HttpSendRequest(IntPtr hRequest, string szHeaders, int headersLen, string options, int optionsLen);

            [DllImport("WinInet.dll", CharSet = CharSet.Unicode)]
            internal static extern bool InternetCanonicalizeUrlW(string url, StringBuilder outUrl, ref uint bufferLength, uint flags);

            [DllImport("WinInet.dll")]
            public static extern bool InternetCloseHandle(IntPtr internetHandle);

            [DllImport("WinInet.dll", SetLastError = true)]
            internal static extern IntPtr InternetConnect(IntPtr hInternet, string lpServerName, int serverPort, string userName, string password, int service, int flags, int context);

            [DllImport("WinInet.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr InternetOpen(string agent, uint accessType, string proxy, string proxyBypass, uint flags);

            [DllImport("WinInet.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr InternetOpenUrl(IntPtr internet, string url, string headers, uint headerLength, uint flags, IntPtr context);

            [DllImport("WinInet.dll")]
            public static extern bool InternetQueryOption(IntPtr hInternet, uint dwOption, IntPtr lpBuffer, ref uint lpBufferLength);

            [DllImport("WinInet.dll")]
            public static extern bool InternetSetOption(IntPtr hInternet, uint dwOption, IntPtr lpBuffer, uint dwBufferLength);

            #endregion Private Methods
        }

        #endregion Private Classes
    }
}
