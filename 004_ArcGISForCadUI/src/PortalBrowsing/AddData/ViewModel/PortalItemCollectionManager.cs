using System.Threading.Tasks;
using ArcGISForCad.App;
using ArcGISForCad.DataPagination;
using ArcGISForCad.Domains;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Portal;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForCad.UI.PortalBrowsing.AddData.ViewModel
{
    /// <summary>
    /// The items listed for the current portal: all items, or the Living Atlas while that tab is
    /// active. Items are added to the map through the portal item service.
    /// </summary>
    public class PortalItemCollectionManager : Common.ViewModel
    {
        private bool _isLivingAtlasActive;
        private AfcPortalItemCollection _currentCollection;

        public PortalItemCollectionManager(IAfcPortalItemService portalItemService, DomainCollection domainCollection, AfcFeatureLayerPropertyTemplateCollection propertyTemplateCollection)
        {
            Commands.AddCommand("AddItem", async item => await portalItemService.AddItem((AfcPortalItem)item), item => item is AfcPortalItem);
        }

        public bool IsLivingAtlasActive
        {
            get => _isLivingAtlasActive;
            set
            {
                if (Set(nameof(IsLivingAtlasActive), ref _isLivingAtlasActive, value)) _ = BroadcastPortalChanges();
            }
        }

        public AfcPortalItemCollection CurrentCollection
        {
            get => _currentCollection;
            private set => Set(nameof(CurrentCollection), ref _currentCollection, value);
        }

        /// <summary>
        /// Refreshes the portal's shown status and searches its items again.
        /// </summary>
        public async Task BroadcastPortalChanges()
        {
            var portal = AfcSession.PortalManager.CurrentPortal;
            if (portal == null) return;
            portal.BroadcastStatus();
            var options = PortalSearchOptions.Create(portal);
            CurrentCollection = IsLivingAtlasActive
                ? await AfcPortalItemCollection.CreateLivingAtlas(Strings.AddData_AllItems, portal, options)
                : await AfcPortalItemCollection.CreateAllItems(Strings.AddData_AllItems, portal, options);
        }
    }
}
