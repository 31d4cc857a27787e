namespace ArcGISForCad.Messaging
{
    public enum Severity
    {
        Information,
        Warning,
        Error
    }
}
