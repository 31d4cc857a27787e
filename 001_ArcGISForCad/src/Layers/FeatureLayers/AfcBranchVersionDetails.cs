/*
 * Wraps one named branch version of a feature service so it can be shown and probed for editing.
 * The constructor copies the service's version info and, when given, its lock and session
 * properties. The session methods call the version management server with the stored URL and
 * version GUID. A session is a read session that may be raised to an edit session under the same
 * GUID, and stopping an edit ends both and purges the lock. CheckEditCapabilities uses that full
 * start and stop cycle as a test of whether the current user can edit.
 */
using System;
using System.Threading.Tasks;
using ArcGISForCad.Rest.VersionManagementServer;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Data;

namespace ArcGISForCad.Layers.FeatureLayers
{
    public class AfcBranchVersionDetails
    {
        public string Description { get; internal set; }
        public BranchVersionAccessTypeEnum Access { get; internal set; }
        public string Name { get; internal set; }
        public string LockOwner { get; internal set; }
        public bool HasConflicts { get; internal set; }
        public bool IsLocked { get; internal set; }
        public bool IsBeingEdited { get; internal set; }
        public bool IsBeingRead { get; internal set; }
        public Guid VersionId { get; internal set; }
        /// <summary>
        /// True only while the service geodatabase has finished loading; PurgeLock reports failure
        /// until then.
        /// </summary>
        public bool IsConnected => _serviceGdb?.LoadStatus == Esri.ArcGISRuntime.LoadStatus.Loaded;
        /// <summary>
        /// A null namedVersion leaves Name unset, so such an instance reports itself empty.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Name);
        /// <summary>
        /// Starts true and is only ever lowered by CheckEditCapabilities.
        /// </summary>
        public bool CurrentUserCanEdit { get; internal set; } = true;
        private readonly Uri _versionManagementUrl;
        private readonly ServiceGeodatabase _serviceGdb;

        public AfcBranchVersionDetails(ServiceVersionInfo namedVersion, Uri versionManagementUrl, ServiceGeodatabase serviceGdb, VersionProperties versionProperties = null)
        {
            // Without version info every field stays at its default, including the URL and
            // geodatabase.
            if (namedVersion == null)
                return;

            _versionManagementUrl = versionManagementUrl;
            _serviceGdb = serviceGdb;
            Name = namedVersion.Name;
            Description = namedVersion.Description;
            SetAccessFromVersionAccess(namedVersion.Access);

            // Lock and session state stay false and VersionId stays Guid.Empty when no properties
            // are given, which makes every session method return its failure value.
            if (versionProperties == null)
                return;

            HasConflicts = versionProperties.HasConflicts;
            IsLocked = versionProperties.IsLocked;
            IsBeingEdited = versionProperties.IsBeingEdited;
            IsBeingRead = versionProperties.IsBeingRead;
            LockOwner = versionProperties.LockOwner;
            VersionId = versionProperties.VersionGuid;
        }

        public async Task<bool> PurgeLock()
        {
            if (!IsConnected)
                return false;
            return await VersionManagementServer.PurgeLock(_versionManagementUrl, Name);
        }

        /// <summary>
        /// Only versions mapped to Protected are probed; for the others CurrentUserCanEdit is left
        /// unchanged.
        /// </summary>
        public async Task CheckEditCapabilities()
        {
            if (Access.ToVersionAccess() == VersionAccess.Private || Access.ToVersionAccess() == VersionAccess.Public)
                return;

            // A locked version is marked non-editable without contacting the server.
            if (IsLocked)
                CurrentUserCanEdit = false;
            else
            {
                // The probe opens a real edit session and closes it at once, so its side effects,
                // lock purge included, happen on the server.
                var sessionGuid = await StartEditSession();
                if (sessionGuid == Guid.Empty)
                    CurrentUserCanEdit = false;
                else
                    await StopEditSession(sessionGuid);
            }
        }

        /// <summary>
        /// Returns the new session GUID, or Guid.Empty if either the read or the edit start fails.
        /// </summary>
        public async Task<Guid> StartEditSession()
        {
            if (VersionId == Guid.Empty)
                return Guid.Empty;

            var sessionGuid = Guid.NewGuid();
            if (!await VersionManagementServer.StartReading(_versionManagementUrl, VersionId, sessionGuid))
                return Guid.Empty;

            // Editing is requested under the same GUID as the read session just opened.
            var canEdit = await VersionManagementServer.StartEditing(_versionManagementUrl, VersionId, sessionGuid);
            // A failed edit start closes the read session so no read session is left open.
            if (!canEdit)
                await VersionManagementServer.StopReading(_versionManagementUrl, VersionId, sessionGuid);

            return canEdit ? sessionGuid : Guid.Empty;
        }

        public async Task<Guid> StartReadSession()
        {
            if (VersionId == Guid.Empty)
                return Guid.Empty;

            var sessionGuid = Guid.NewGuid();
            return await VersionManagementServer.StartReading(_versionManagementUrl, VersionId, sessionGuid) ? sessionGuid : Guid.Empty;
        }

        public async Task<bool> StopReadSession(Guid sessionGuid)
        {
            if (VersionId == Guid.Empty)
                return false;
            return await VersionManagementServer.StopReading(_versionManagementUrl, VersionId, sessionGuid);
        }

        /// <summary>
        /// All three calls run even if an earlier one fails, and the result is true only if every
        /// step succeeded.
        /// </summary>
        public async Task<bool> StopEditSession(Guid sessionGuid)
        {
            if (VersionId == Guid.Empty)
                return false;
            var stoppedEdit = await VersionManagementServer.StopEditing(_versionManagementUrl, VersionId, sessionGuid);
            var stoppedRead = await VersionManagementServer.StopReading(_versionManagementUrl, VersionId, sessionGuid);
            // PurgeLock returns false when the geodatabase isn't loaded, which makes the whole
            // stop report failure.
            var lockPurged = await PurgeLock();
            return stoppedEdit && stoppedRead && lockPurged;
        }

        private void SetAccessFromVersionAccess(VersionAccess versionAccess)
        {
            switch (versionAccess)
            {
                case VersionAccess.Public:
                    Access = BranchVersionAccessTypeEnum.Public;
                    break;
                case VersionAccess.Private:
                    Access = BranchVersionAccessTypeEnum.Private;
                    break;
                // Any access value other than Public or Private, including unknown ones, is
                // treated as Protected.
                default:
                    Access = BranchVersionAccessTypeEnum.Protected;
                    break;
            }
        }
    }
}
