/*
 * Wraps one ArcGIS portal connection and exposes its state (name, URLs, user, thumbnail, Living
 * Atlas group) as change-notifying properties through the Set and Notify helpers of AggregateRoot.
 * ConnectAsync, SignInAsync and SignOutAsync each obtain a runtime portal from the session's
 * PortalManager and then pass it to InitializeFromRuntimePortal. That method normalizes the URL,
 * loads the thumbnail and Living Atlas group, replaces User and broadcasts the changes. The
 * private _runtimePortal field is the shared state behind most getters, and null means not
 * connected. The static ShareAsFeatureServiceAsync publishes a hosted feature service by creating
 * the service, adding layers, creating the item and then sharing it, or deleting the item if any
 * layer failed.
 */
using ArcGISForCad.App;
using ArcGISForCad.CommonData.Rest;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Rest;
using ArcGISForCad.Rest.Exceptions;
using ArcGISForCad.Rest.FeatureService;
using ArcGISForCad.Sharing;
using Esri.ArcGISRuntime.Portal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace ArcGISForCad.Portal
{
    public class AfcPortal : AggregateRoot
    {
        /// <summary>
        /// Until a runtime portal is loaded, Name falls back to the name given here.
        /// LivingAtlasGroupId starts at the "-1" sentinel, which IsLivingAtlasGroupIdValid reports
        /// as invalid. A null portalUri passes null to GetSignInUrl.
        /// </summary>
        public AfcPortal(Uri portalUri, string name)
        {
            PortalUrl = portalUri;
            SignInUrl = PortalManager.GetSignInUrl(portalUri?.ToString());
            _name = name;
            _runtimePortal = null;
            LivingAtlasGroupId = "-1";
        }

        /// <summary>
        /// False when PortalUrl is null; otherwise the IsArcGISPortal extension decides from the
        /// URI.
        /// </summary>
        public bool IsArcGISOnline
        {
            get
            {
                var uri = PortalUrl;
                return uri != null && uri.IsArcGISPortal();
            }
        }

        /// <summary>
        /// Counts as signed in only when a runtime portal exists and carries a User, so a
        /// connection without a user reads as signed out.
        /// </summary>
        public bool IsSignedIn => _runtimePortal?.User != null;
        public string LivingAtlasGroupId { get; private set; }

        /// <summary>
        /// Once PortalInfo is loaded, the organization name is preferred and the portal name is the
        /// fallback; before that, the stored _name is used.
        /// </summary>
        public string Name => _runtimePortal?.PortalInfo != null
            ? _runtimePortal.PortalInfo.OrganizationName ?? _runtimePortal.PortalInfo.PortalName
            : _name;

        public string OrganizationName => _runtimePortal?.PortalInfo?.OrganizationName;
        /// <summary>
        /// Builds a new DTO on every read from the current Name and PortalUrl.
        /// </summary>
        public AfcPortalDto PortalDto => new AfcPortalDto(Name, PortalUrl);
        public Uri PortalUrl
        {
            get => _portalUrl;
            private set => Set(nameof(PortalUrl), ref _portalUrl, value);
        }

        public string SignInUrl
        {
            get => _signInUrl;
            private set => Set(nameof(SignInUrl), ref _signInUrl, value);
        }

        /// <summary>
        /// The REST root used by IsFeatureServiceNameAvailable and ShareAsFeatureServiceAsync is
        /// built by appending "sharing/rest" to PortalUrl, and it is null when no PortalUrl is set.
        /// </summary>
        public Uri ServerInfoUrl
        {
            get
            {
                if (PortalUrl != null)
                {
                    return new Uri(PortalUrl.Append("sharing/rest").AbsoluteUri);
                }

                return null;
            }
        }

        /// <summary>
        /// The getter lazily wraps the runtime user the first time it is read while signed in,
        /// without raising a notification. The private setter is used when the user changes and
        /// does notify.
        /// </summary>
        public AfcPortalUser User
        {
            get
            {
                if (IsSignedIn && _afcPortalUser == null)
                {
                    _afcPortalUser = new AfcPortalUser(_runtimePortal.User);
                }
                return _afcPortalUser;
            }
            private set => Set(nameof(User), ref _afcPortalUser, value);
        }

        /// <summary>
        /// Reads the backing field, not User, so it stays null until User has been read or set by
        /// InitializeFromRuntimePortal.
        /// </summary>
        public string PortalUserFullName
        {
            get => _afcPortalUser?.FullName;
        }

        public ImageSource UserThumbnail
        {
            get => _userThumbnail;
            private set => Set(nameof(UserThumbnail), ref _userThumbnail, value);
        }

        public bool HasRuntimePortal { get => _runtimePortal != null; }

        /// <summary>
        /// Returns false when offline or when anything throws. Returns true at once if a runtime
        /// portal already exists, without reinitializing. Otherwise the result comes from
        /// InitializeFromRuntimePortal, which is false when the manager hands back null.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            try
            {
                if (NetworkMonitor.Disconnected())
                    return false;

                if (HasRuntimePortal) return true;

                _runtimePortal = await AfcSession.PortalManager.GetRuntimePortalAsync(PortalUrl);

                return await InitializeFromRuntimePortal(_runtimePortal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsActivePortal
        {
            get => _isActivePortal;
            set => Set(nameof(IsActivePortal), ref _isActivePortal, value);
        }

        /// <summary>
        /// Removes every "/sharing/rest" occurrence, so a URI ending in ".../portal/sharing/rest"
        /// becomes ".../portal". This base form lets ServerInfoUrl append the REST path once rather
        /// than twice.
        /// </summary>
        private static string GetPortalBaseUri(string url)
        {
            return url.Replace("/sharing/rest", "");
        }

        /// <summary>
        /// A null portal only broadcasts and returns false, and it leaves the current
        /// _runtimePortal untouched. Otherwise the steps run in order: name, URLs, thumbnail,
        /// Living Atlas group, user, and finally a broadcast so bindings observe the finished
        /// state.
        /// </summary>
        public async Task<bool> InitializeFromRuntimePortal(ArcGISPortal runtimePortal)
        {
            if (runtimePortal == null)
            {
                BroadcastStatus();
                return false;
            }

            _runtimePortal = runtimePortal;

            // Overwrites the constructor's name, and becomes null when PortalInfo is absent.
            _name = _runtimePortal.PortalInfo?.PortalName;
            var portalBaseUrl = GetPortalBaseUri(_runtimePortal.Uri.AbsoluteUri);
            PortalUrl = new Uri(portalBaseUrl);
            SignInUrl = PortalManager.GetSignInUrl(PortalUrl.AbsoluteUri);
            
            UserThumbnail = await FetchUserThumbnail();
            await InitializeLivingAtlasGroupId();

            // Replaces any lazily cached wrapper so User matches the runtime portal's current user
            // after a sign-in or sign-out.
            User = _runtimePortal?.User != null ?
                new AfcPortalUser(_runtimePortal.User) : null;

            BroadcastStatus();
            return true;
        }

        /// <summary>
        /// A no-op returning true when already signed in. Otherwise it replaces the current runtime
        /// portal with one obtained through a login, and it returns false when offline or on any
        /// exception.
        /// </summary>
        public async Task<bool> SignInAsync()
        {
            try
            {
                if (NetworkMonitor.Disconnected())
                    return false;

                if (IsSignedIn) return true;

                _runtimePortal = await AfcSession.PortalManager.GetRuntimePortalWithLoginAsync(PortalUrl);
                return await InitializeFromRuntimePortal(_runtimePortal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Connects on demand but ignores ConnectAsync's result, so it can still return null when
        /// connecting fails.
        /// </summary>
        internal async Task<ArcGISPortal> GetRuntimePortalAsync()
        {
            if (_runtimePortal == null)
                await ConnectAsync();

            return _runtimePortal;
        }

        /// <summary>
        /// Clears User and UserThumbnail before reinitializing from the portal the manager returns
        /// after sign-out. Returns true when nobody was signed in.
        /// </summary>
        internal async Task<bool> SignOutAsync()
        {
            try
            {
                if (NetworkMonitor.Disconnected())
                    return false;

                if (IsSignedIn)
                {
                    _runtimePortal = await AfcSession.PortalManager.SignOutFromRuntimePortal(_runtimePortal);
                    User = null;
                    UserThumbnail = null;

                    return await InitializeFromRuntimePortal(_runtimePortal);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sign out from Runtime Portal. Portal URL is maintained.
        /// </summary>
        internal void SignOutForRemoval()
        {
            // Runs synchronously and leaves all local fields and notifications unchanged.
            if (IsSignedIn)
            {
                AfcSession.PortalManager.SignOutFromRuntimePortalForRemoval(_runtimePortal);
            }
        }

        /// <summary>
        /// Returns the "-1" sentinel when there is no runtime portal, when offline, when the portal
        /// has no Living Atlas query, or when the query finds no group. Otherwise it returns the
        /// first matching group's id. Exceptions from FindGroupsAsync propagate to the caller.
        /// </summary>
        private async Task<string> _initializeLivingAtlasGroupId()
        {
            // Not yet initialized or network unavailable
            if (_runtimePortal == null || NetworkMonitor.Disconnected())
            {
                return "-1";
            }

            var livingAtlasGroupQuery = _runtimePortal.PortalInfo?.LivingAtlasGroupQuery;

            // no living atlas query exists for the given portal.
            if (string.IsNullOrEmpty(livingAtlasGroupQuery))
            {
                return "-1";
            }

            var queryParameters = new PortalQueryParameters(livingAtlasGroupQuery);

            var results = await _runtimePortal.FindGroupsAsync(queryParameters);

            //no living atlas group found
            if (results.TotalResultsCount == 0)
            {
                return "-1";
            }

            return results.Results.First().GroupId;
        }

        /// <summary>
        /// Returns null when no user is signed in, when offline, or when the portal returns no
        /// thumbnail stream.
        /// </summary>
        private async Task<ImageSource> FetchUserThumbnail()
        {
            if (_runtimePortal?.User == null || NetworkMonitor.Disconnected())
            {
                return null;
            }
            var stream = await _runtimePortal.User.GetThumbnailDataAsync();
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'AfcPortal.FetchUserThumbnail()' is unsupported on: 'ios', 'maccatalyst', 'tvos', 'android', 'windows', 'freebsd', 'linux', 'macos'
            return stream == null ? null : await ImageUtility.CreateImageFromStreamAsync(stream);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'AfcPortal.FetchUserThumbnail()' is unsupported on: 'ios', 'maccatalyst', 'tvos', 'android', 'windows', 'freebsd', 'linux', 'macos'
        }

        public bool IsLivingAtlasGroupIdValid => !string.Equals(LivingAtlasGroupId, "-1",
            StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Stores the resolved id, so later reads of LivingAtlasGroupId and
        /// IsLivingAtlasGroupIdValid reflect this portal.
        /// </summary>
        internal async Task<bool> InitializeLivingAtlasGroupId()
        {
            LivingAtlasGroupId = await _initializeLivingAtlasGroupId();

            return IsLivingAtlasGroupIdValid;
        }
        /// <summary>
        /// Runs synchronously. Returns false when PortalInfo is missing or when anything throws,
        /// including a null ServerInfoUrl or a missing runtime portal.
        /// </summary>
        public bool IsFeatureServiceNameAvailable(string name)
        {
            try
            {
                var featureServiceFactory = new FeatureServiceFactory(ServerInfoUrl.AbsoluteUri);
                return _runtimePortal.PortalInfo is { } portalInfo &&
                       featureServiceFactory.CheckIfServiceNameAvailable(name,
                           portalInfo.OrganizationId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Static, and acts on the portal carried in the sharing options rather than on this
        /// instance. Failures come back in the response rather than as exceptions.
        /// </summary>
        public static async Task<AfcFeatureServicePublishResponse> ShareAsFeatureServiceAsync(
            AfcDocument afcDocument, FeatureServiceItemSharingOptions itemSharingOptions)
        {
            var portal = itemSharingOptions.Portal;

            // The name is truncated, the record count is fixed at 2000, a default tag is used only
            // when Tags is null, and editor tracking is enabled only when edit fields are
            // requested.
            var featureServiceDefinition = new FeatureServiceDefinition(null)
            {
                Name = itemSharingOptions.Name.TruncateName(),
                Capabilities = itemSharingOptions.EditCapabilities,
                Description = itemSharingOptions.Description,
                CopyrightText = itemSharingOptions.CopyrightText,
                MaxRecordCount = 2000,
                Tags = itemSharingOptions.Tags ?? new List<string> { "ArcGIS for AutoCAD" }, //Defaulting it to Add ArcGIS for AutoCAD Tag
                SupportedQueryFormats = itemSharingOptions.SupportedQueryFormats,
                EditorTrackingInfo = itemSharingOptions.AddEditFields ? EditorTrackingInfo.Default : null
            };

            if (itemSharingOptions.EnableZDefaults)
            {
                featureServiceDefinition.EnableZDefaults(itemSharingOptions.DefaultZ);
            }

            try
            {
                // Rooted at the signed-in user's content path under ServerInfoUrl. A missing user
                // throws here and becomes a failed response in the catch below.
                var featureServiceFactory =
                    new FeatureServiceFactory(
                        $"{portal.ServerInfoUrl}/content/users/{portal.User.UserName}");

                var createResponse = featureServiceFactory.CreateFeatureServiceAsync(featureServiceDefinition);
                // An explicit creation failure returns early with an empty layer list, so no
                // portal item is created.
                if (createResponse?.Success == false)
                {
                    return new AfcFeatureServicePublishResponse
                    {
                        Success = false,
                        ErrorMessage = createResponse.Description,
                        FeatureServiceCreateResponse = createResponse,
                        LayerDefinitionCreateResponses = new List<LayerDefinitionCreateResponse>(0)
                    };
                }

                var serviceUriEncoded = createResponse.EncodedServiceUri;
                AfcSession.PortalManager.RegisterAdminServerForSharing(portal, serviceUriEncoded);

                var addEditFields = itemSharingOptions.AddEditFields;
                var layers = itemSharingOptions.Layers;

                var layerCreateResponses = new List<LayerDefinitionCreateResponse>(layers.Count);
                foreach (var layer in layers)
                {
                    var layerDefinition = afcDocument.CreateLayerDefinition(new List<AfcDocumentFeatureLayer> { layer },
                            true, addEditFields)
                        .UpdateCopyrightText(itemSharingOptions.CopyrightText)
                        .UpdateSupportedQueryFormat(itemSharingOptions.SupportedQueryFormats);
                    if (itemSharingOptions.EnableZDefaults)
                    {
                        layerDefinition.EnableZDefaults(itemSharingOptions.DefaultZ);
                    }

                    if (createResponse is not null)
                    {
                        var layerResponse = featureServiceFactory.AddLayerDefinitionAsync(createResponse.EncodedServiceUri, layerDefinition);
                        layerCreateResponses.Add(layerResponse);
                    }
                }

                // All on an empty list is true, so zero layers counts as all added.
                var allLayersAdded = layerCreateResponses.All(f => f.Success == true);

                var response = new AfcFeatureServicePublishResponse
                {
                    Success = createResponse is { Success: true } && allLayersAdded,
                    FeatureServiceCreateResponse = createResponse,
                    LayerDefinitionCreateResponses = layerCreateResponses
                };

                //Create item
                var portalItem = await AfcPortalItem.CreateItemAsync(portal, createResponse?.ItemId, portal.User);
                // The item is created whatever the layer outcome, so that it can be deleted below
                // when any layer failed. PortalItem is then cleared in the response.
                response.PortalItem = portalItem;

                //Apply item sharing options
                if (allLayersAdded)
                {
                    var error = await ApplySharingOptionsAsync(portal, portalItem, itemSharingOptions);
                    // Sharing failures do not change Success; they are only reported through
                    // PortalItemSharingOptionsError.
                    if (error.Code == -1)
                    {
                        response.PortalItemSharingOptionsError = error.Description;
                    }
                }
                else
                {
                    //Remove item
                    await portal.User.DeleteItemAsync(portalItem);
                    response.PortalItem = null;
                }

                return response;
            }
            catch (Exception e)
            {
                // The inner exception's message is preferred because it usually holds the
                // service's own error text.
                return new AfcFeatureServicePublishResponse
                {
                    Success = false,
                    ErrorMessage = e.InnerException?.Message ?? e.Message
                };
            }
        }

        /// <summary>
        /// Runs folder, sharing and tags in that order and stops at the first failure. Success is
        /// reported as Code 1 and failure as Code -1 with a localized or exception message.
        /// </summary>
        private static async Task<Error> ApplySharingOptionsAsync(AfcPortal portal, AfcPortalItem item,
            PortalItemSharingOptions itemSharingOptions)
        {
            try
            {
                if (portal?.User == null || itemSharingOptions == null)
                {
                    return new Error
                    {
                        Code = -1,
                        Description = Resources.Localization.Strings.Error_PortalItem_UnableToCreate
                    };
                }

                //folder
                var folderId = itemSharingOptions.FolderId;
                var folderName = itemSharingOptions.Folder;
                if (!string.IsNullOrWhiteSpace(folderId) || !string.IsNullOrWhiteSpace(folderName))
                {
                    // The folder id is preferred over the folder name. The returned Value is taken
                    // as the folder id, and an empty value is reported as a failed folder
                    // creation.
                    var folder = await portal.User.FindOrCreateFolderAsync(folderId ?? folderName);
                    var folderItemId = folder?.Value;

                    if (string.IsNullOrWhiteSpace(folderItemId))
                    {
                        return new Error
                        {
                            Code = -1,
                            Description = Resources.Localization.Strings.Sharing_CouldNotCreateFolder
                        };
                    }

                    folderId = folderItemId;

                    var moved = await portal.User.MoveItemAsync(item.PortalItem.ItemId, folderId);
                    if (!moved)
                    {
                        return new Error
                        {
                            Code = -1,
                            Description = Resources.Localization.Strings.Sharing_ErrorWhileMovingToFolder
                        };
                    }
                }

                //share
                var everyone = itemSharingOptions.ShareWithEveryone;
                var org = itemSharingOptions.ShareWithOrganization;
                var groups = itemSharingOptions.ShareWithGroups;

                // When the returned object's Exception is set, it is rethrown so the catch below
                // turns it into a -1 error.
                var updateResponse = portal.User.ShareItemToGroupAsync(item, everyone, org,
                        groups.ToList())
                    ?.Exception;
                if (updateResponse != null)
                    throw updateResponse;

                //tags
                if (itemSharingOptions.Tags?.Count > 0)
                {
                    // Tags are added only for a non-empty list; a null list makes the comparison
                    // false.
                    await item.AddTagsAsync(itemSharingOptions.Tags);
                }

                return new Error
                {
                    Code = 1
                };
            }
            catch (Exception e)
            {
                return new Error
                {
                    Code = -1,
                    Description = e.InnerException?.Message ?? e.Message
                };
            }
        }

        /// <summary>
        /// Name, PortalUserFullName, OrganizationName, IsSignedIn and IsArcGISOnline are computed
        /// without setters, so their changes must be announced here. The last entry is raised by
        /// its string name.
        /// </summary>
        public void BroadcastStatus()
        {
            Notify(nameof(Name));
            Notify(nameof(PortalUserFullName));
            Notify(nameof(OrganizationName));
            Notify(nameof(IsSignedIn));
            Notify(nameof(IsArcGISOnline));
            Notify("CanShareHostedFeatureServices");
        }

        // Attributes
        private AfcPortalUser _afcPortalUser;
        /// <summary>
        /// Fallback display name, used by Name only while PortalInfo is not loaded.
        /// </summary>
        private string _name;
        /// <summary>
        /// Null means not connected. It is replaced by connect, sign-in and sign-out, and most
        /// getters derive their values from it.
        /// </summary>
        private ArcGISPortal _runtimePortal;
        private Uri _portalUrl;
        private string _signInUrl;
        private ImageSource _userThumbnail;
        private bool _isActivePortal;
    }
}
