using System;
using Esri.ArcGISRuntime.Security;

namespace ArcGISForCad.Authentication
{
    /// <summary>
    /// A class to overwrite and restore the challenge handling for testing.
    /// </summary>
    public class TestChallenger : IDisposable
    {
        /// <summary>
        /// Restored on Dispose so a test leaves the global handler as it found it.
        /// </summary>
        private readonly IChallengeHandler _originalChallengeHandler;

        /// <summary>
        /// Create tester instance.
        /// </summary>
        /// <param name="userName">username for the type user aurthentication.</param>
        /// <param name="passWord">password for the type user aurthentication.</param>
        public TestChallenger(string userName, string passWord)
        {
            _originalChallengeHandler = AuthenticationManager.Current.ChallengeHandler;
            // Every challenge is answered with a token generated from the fixed user name and
            // password; errors and requests without a service address give null instead of
            // throwing.
            AuthenticationManager.Current.ChallengeHandler = new ChallengeHandler(async (info) =>
            {
                try
                {
                    if(info?.ServiceUri == null)
                    {
                        return null;
                    }

                    return await AuthenticationManager.Current.GenerateCredentialAsync(info.ServiceUri, userName, passWord);
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Use in a using block so the handler is restored even when the test fails.
        /// </summary>
        public void Dispose()
        {
            AuthenticationManager.Current.ChallengeHandler = _originalChallengeHandler;
        }
    }
}
