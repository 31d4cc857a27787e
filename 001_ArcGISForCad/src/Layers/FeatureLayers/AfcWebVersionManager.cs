/*
 * Wraps a loaded ServiceGeodatabase for a feature service that supports branch versioning, and
 * lets callers list, create, inspect and delete branch versions and switch the service to one of
 * them. Instances come only from Create, which returns null when the service can't be loaded or
 * lacks branch versioning. Listing and creating versions go through the ServiceGeodatabase.
 * Deletion and version properties go through VersionManagementServer, using a URL derived once
 * from the service URL in the constructor. Switching versions changes the single shared
 * ServiceGeodatabase, so it affects every later call on the same instance.
 */
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Data;
using ArcGISForCad.Common;
using ArcGISForCad.Rest;
using ArcGISForCad.Rest.VersionManagementServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ArcGISForCad.Layers.FeatureLayers
{
    internal class AfcWebVersionManager
    {
        private readonly ServiceGeodatabase _serviceGdb;
        private readonly Uri _versionManagementUrl;

        public bool IsConnected => _serviceGdb?.LoadStatus == Esri.ArcGISRuntime.LoadStatus.Loaded;

        /// <summary>
        /// Null covers each failure: no source, a load that doesn't reach Loaded, an exception, or
        /// a service without branch versioning, so callers must check the result.
        /// </summary>
        public static async Task<AfcWebVersionManager> Create(ServiceFeatureTable featureTable)
        {
            if (featureTable?.Source is null)
                return null;

            try
            {
                var serviceGdb = new ServiceGeodatabase(featureTable.Source);
                await serviceGdb.LoadAsync();

                // verify version support
                return (serviceGdb.LoadStatus == Esri.ArcGISRuntime.LoadStatus.Loaded && serviceGdb.SupportsBranchVersioning) ?
                    new AfcWebVersionManager(serviceGdb) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the name of the created version, or an empty string when not connected or when
        /// creation throws.
        /// </summary>
        public async Task<string> CreateBranch(string name, string description, BranchVersionAccessTypeEnum accessType)
        {
            if (!IsConnected)
                return string.Empty;

            try
            {
                // create named version
                var parameters = new ServiceVersionParameters()
                {
                    Name = name,
                    Description = description,
                    Access = accessType.ToVersionAccess(),
                };

                var branchServiceGdb = await _serviceGdb.CreateVersionAsync(parameters);

                return branchServiceGdb.Name;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Switches the shared geodatabase, so later lookups through this manager see the chosen
        /// branch. The first table (index 0) is returned.
        /// </summary>
        public async Task<ServiceFeatureTable> GetServiceFeatureTable(string branch)
        {
            await _serviceGdb.SwitchVersionAsync(branch);
            return _serviceGdb.GetTable(0);
        }

        public async Task<bool> DeleteBranch(InsensitiveComparisonString branchName)
        {
            if (!IsConnected)
                return false;


            return await VersionManagementServer.DeleteVersion(_versionManagementUrl, branchName);
        }

        /// <summary>
        /// An unknown name yields details built from nulls. For a found version, its REST
        /// properties are fetched, and edit capabilities are checked only when the version is
        /// protected.
        /// </summary>
        public async Task<AfcBranchVersionDetails> GetBranchDetailsAsync(InsensitiveComparisonString branchName)
        {
            var namedVersion = await GetBranchVersion(branchName);

            if (namedVersion is null)
            {
                return new AfcBranchVersionDetails(null, null, null, null);
            }

            var properties = await VersionManagementServer.VersionProperties(_versionManagementUrl, namedVersion.VersionId.Value);

            var branchDetails = new AfcBranchVersionDetails(namedVersion, _versionManagementUrl, _serviceGdb, properties);

            if (branchDetails.Access.ToVersionAccess() == VersionAccess.Protected)
                await branchDetails.CheckEditCapabilities();

            return branchDetails;
        }

        public async Task<IEnumerable<string>> GetBranchVersionNames()
        {
            var names = (await Get_AssociatedBranchVersions()).Select(v => v.Name).ToList();
            return names;
        }

        /// <summary>
        /// Values are strings keyed by upper-case names. UNAVAILABLE_FOR_EDIT holds the negation of
        /// CurrentUserCanEdit, so "True" means the user cannot edit. When not connected or when the
        /// version is not found, the dictionary is empty.
        /// </summary>
        public async Task<Dictionary<string,string>> GetBranchVersionProperties(InsensitiveComparisonString versionName)
        {
            var propertyDictionary = new Dictionary<string, string>();

            if (!IsConnected || _serviceGdb is null)
            {
                return propertyDictionary;
            }

            var branchDetails = await GetBranchDetailsAsync(versionName);
            if (branchDetails.IsEmpty)
                return propertyDictionary;

            propertyDictionary["NAME"] = branchDetails.Name;
            propertyDictionary["DESCRIPTION"] = branchDetails.Description;
            propertyDictionary["ACCESS"] = branchDetails.Access.ToVersionAccess().ToString();
            propertyDictionary["HAS_CONFLICTS"] = branchDetails.HasConflicts.ToString();
            propertyDictionary["IS_LOCKED"] = branchDetails.IsLocked.ToString();
            propertyDictionary["IS_BEING_EDITED"] = branchDetails.IsBeingEdited.ToString();
            propertyDictionary["IS_BEING_READ"] = branchDetails.IsBeingRead.ToString();
            propertyDictionary["LOCK_OWNER"] = branchDetails.LockOwner;
            propertyDictionary["UNAVAILABLE_FOR_EDIT"] = (!branchDetails.CurrentUserCanEdit).ToString();

            return propertyDictionary;
        }

        public InsensitiveComparisonString GetDefaultBranchName()
        {
            // A null, empty or whitespace-only default name becomes an empty string.
            return string.IsNullOrWhiteSpace(_serviceGdb?.DefaultVersionName) ? string.Empty : _serviceGdb.DefaultVersionName;
        }

        private AfcWebVersionManager(ServiceGeodatabase serviceGeodatabase)
        {
            _serviceGdb = serviceGeodatabase;
            _versionManagementUrl = GetVersionManagementUrl();
        }

        private async Task<Guid> GetBranchGuid(InsensitiveComparisonString branchName)
        {
            var branchDetails = await GetBranchDetailsAsync(branchName);

            return branchDetails.VersionId;
        }

        /// <summary>
        /// Example: a service path ending ".../Water/FeatureServer/0" is cut after the last
        /// "FeatureServer" to ".../Water/FeatureServer". That segment is then replaced, giving
        /// ".../Water/VersionManagementServer". The search ignores case.
        /// </summary>
        private Uri GetVersionManagementUrl()
        {
            if (_serviceGdb?.Uri is null)
            {
                return null;
            }

            var urlString = _serviceGdb.Uri.ToString();

            var featureServerIndex = urlString.LastIndexOf("FeatureServer", StringComparison.OrdinalIgnoreCase);
            if (featureServerIndex != -1)
            {
                urlString = urlString.Substring(0, featureServerIndex + "FeatureServer".Length);
                return new Uri(urlString.Remove(featureServerIndex, "FeatureServer".Length).Insert(featureServerIndex, "VersionManagementServer"));
            }

            // A URL without FeatureServer is used as it stands only if it already names
            // VersionManagementServer. Otherwise _versionManagementUrl stays null.
            var versionManagementIndex = urlString.LastIndexOf("VersionManagementServer", StringComparison.OrdinalIgnoreCase);
            if (versionManagementIndex == -1)
            {
                return null;
            }

            return new Uri(urlString);
        }

        private async Task<ServiceVersionInfo> GetBranchVersion(string versionName)
        {
            // Name matching ignores letter case.
            return (await Get_AssociatedBranchVersions())?.FirstOrDefault(v => string.Equals(versionName, v.Name, StringComparison.OrdinalIgnoreCase));
        }

        private async Task<IReadOnlyList<ServiceVersionInfo>> Get_AssociatedBranchVersions()
        {
            // When not connected the list is empty, so name lookups find nothing.
            if (_serviceGdb is null || !IsConnected)
                return new List<ServiceVersionInfo>();

            return await _serviceGdb.GetVersionsAsync();
        }
    }
}
