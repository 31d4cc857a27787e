using System.Collections.Generic;
using System.Linq;
using Esri.ArcGISRuntime.Security;

namespace ArcGISForCad.Authentication
{
    /// <summary>
    /// The credentials the user chose to keep. They live for the session only (nothing is written
    /// to disk) and are handed to the authentication manager whenever it is set up again.
    /// </summary>
    public static class CredentialCacheManager
    {
        private static readonly List<Credential> Cache = new List<Credential>();

        public static void AddCredential(Credential credential)
        {
            if (credential == null) return;
            lock (Cache)
            {
                Cache.Remove(credential);
                Cache.Add(credential);
            }
            AuthenticationManager.Current.AddCredential(credential);
        }

        public static void RemoveCredential(Credential credential)
        {
            lock (Cache) Cache.Remove(credential);
        }

        /// <summary>
        /// Forgets every kept credential, in the authentication manager too.
        /// </summary>
        public static void RemoveAllCredentials()
        {
            List<Credential> removed;
            lock (Cache)
            {
                removed = Cache.ToList();
                Cache.Clear();
            }
            removed.ForEach(AuthenticationManager.Current.RemoveCredential);
        }

        public static void LoadCachedCredentialsAsync()
        {
            lock (Cache) Cache.ForEach(AuthenticationManager.Current.AddCredential);
        }
    }
}
