namespace ArcGISForCad.Services
{
    /// <summary>
    /// Facts about the host application shown to the user.
    /// </summary>
    public interface ISessionService
    {
        string GetApplicationName();
        string GetApplicationVersion();
        string GetAbbreviatedApplicationVersion();
        string GetCopyrightInfo();
        string GetProductTagline();
    }
}
