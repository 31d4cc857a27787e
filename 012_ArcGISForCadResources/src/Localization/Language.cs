namespace ArcGISForCad.Resources.Localization
{
    /// <summary>
    /// Language enum to map to the available languages
    /// </summary>
    public enum Language
    {
        en,
    }
}
