/*
 * Holds the state for browsing portal data. It builds a portal-item collection manager and a
 * template collection from the injected services, and it owns a portal-manager view model. When
 * that view model reports a CurrentPortal change, the collection manager broadcasts portal
 * changes. Session network events keep IsNetworkConnected current. IsEsriMapsEnabled combines that
 * flag with the session portal manager's ContainsArcGISOnline flag, and a change to either one
 * raises a notification for it.
 */
using System;
using System.ComponentModel;

using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Domains;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Portal;
using ArcGISForCad.Templates;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

namespace ArcGISForCad.UI.PortalBrowsing.AddData.ViewModel
{
    public class AddDataViewModel : Common.ViewModel
    {
        public PortalItemCollectionManager PortalItemCollectionManager { get; }
        public TemplateCollectionViewModel TemplateCollectionViewModel { get; set; }
        public PortalManagerViewModel PortalManagerViewModel { get; } = new PortalManagerViewModel();

        /// <summary>
        /// Only the two service arguments are null-checked; domainCollection and
        /// propertyTemplateCollection go straight to the collection manager.
        /// </summary>
        internal AddDataViewModel(IAfcPortalItemService portalItemService, ITemplateService templateService, DomainCollection domainCollection, AfcFeatureLayerPropertyTemplateCollection propertyTemplateCollection)
        {
            if (portalItemService == null)
                throw new ArgumentNullException(nameof(portalItemService));

            if (templateService == null)
                throw new ArgumentNullException(nameof(templateService));

            PortalItemCollectionManager = new PortalItemCollectionManager(portalItemService, domainCollection, propertyTemplateCollection);
            TemplateCollectionViewModel = new TemplateCollectionViewModel(templateService);

            IsNetworkConnected = AfcSession.CurrentSession.NetworkAvailable;
            PortalManagerViewModel.PropertyChanged += OnPortalManagerViewModelOnPropertyChanged;

            AfcSession.CurrentSession.NetworkMonitor.StatusChanged += Session_NetworkStatusChanged;

            // Forwards only ContainsArcGISOnline changes, re-raising them as IsEsriMapsEnabled
            // because that property is derived from it.
            AfcSession.PortalManager.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName != nameof(PortalManager.ContainsArcGISOnline))
                        return;

                    Notify(nameof(IsEsriMapsEnabled));
                };
        }

        /// <summary>
        /// Detaches the named handlers that the constructor attached to the portal manager view
        /// model and the network monitor.
        /// </summary>
        ~AddDataViewModel()
        {
            PortalManagerViewModel.PropertyChanged -= OnPortalManagerViewModelOnPropertyChanged;

            AfcSession.CurrentSession.NetworkMonitor.StatusChanged -= Session_NetworkStatusChanged;
        }

        /// <summary>
        /// Reacts only to CurrentPortal changes, and awaits the collection manager's broadcast
        /// without blocking the event raiser.
        /// </summary>
        private async void OnPortalManagerViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(PortalManagerViewModel.CurrentPortal))
                await PortalItemCollectionManager.BroadcastPortalChanges();
        }

        private void Session_NetworkStatusChanged(object sender, NetworkStatusArgs e)
        {
            // Any NewState other than Connected counts as offline.
            IsNetworkConnected = e.NewState == NetworkStatus.Connected;
        }

        private bool _isNetworkConnected;
        public bool IsNetworkConnected
        {
            get => _isNetworkConnected;
            set
            {
                // When Set reports a change, the dependent IsEsriMapsEnabled is also notified.
                if (Set(nameof(IsNetworkConnected), ref _isNetworkConnected, value))
                {
                    Notify(nameof(IsEsriMapsEnabled));
                }
            }
        }

        /// <summary>
        /// For example, a connected session whose portal manager has no ArcGIS Online portal gives
        /// false; if both conditions hold, it gives true.
        /// </summary>
        public bool IsEsriMapsEnabled => IsNetworkConnected && AfcSession.PortalManager.ContainsArcGISOnline;
    }
}
