namespace ArcGISForCad.Services
{
    /// <summary>
    /// The host's implementations of the services the session needs.
    /// </summary>
    public interface ICoreServices
    {
        IMapLayerService MapLayerService { get; }
        IFeatureLayerService FeatureLayerService { get; }
        ILocatorService LocatorService { get; }
        ISessionService SessionService { get; }
        ICredentialService CredentialService { get; }
    }
}
