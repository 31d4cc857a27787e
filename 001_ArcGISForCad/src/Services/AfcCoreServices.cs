/*
 * Bundles the five service implementations that AfcSession's constructor copies into its own
 * properties.
 */
namespace ArcGISForCad.Services
{
    public class AfcCoreServices : ICoreServices
    {
        /// <summary>
        /// Stores the arguments as given with no null checks; AfcSession's constructor tests the
        /// map layer, feature layer, locator and session services.
        /// </summary>
        public AfcCoreServices(IMapLayerService mapLayerService, IFeatureLayerService featureLayerService, ILocatorService locatorService, ISessionService sessionService, ICredentialService credentialService)
        {
            MapLayerService = mapLayerService;
            FeatureLayerService = featureLayerService;
            LocatorService = locatorService;
            SessionService = sessionService;
            CredentialService = credentialService;
        }
        public IMapLayerService MapLayerService { get; }
        public IFeatureLayerService FeatureLayerService { get; }
        public ILocatorService LocatorService { get; }
        public ISessionService SessionService { get; }
        public ICredentialService CredentialService { get; }
    }
}
