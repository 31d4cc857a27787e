namespace ArcGISForCad.Authentication
{
    /// <summary>
    /// Whether credentials are kept for later sessions: Unselected while the user has not chosen.
    /// </summary>
    public enum CredentialSaveOption
    {
        Unselected,
        Selected,
        NotSelected
    }
}
