using System;
using ArcGISForCad.App;
using ArcGISForCad.Portal;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForCad.UI.PortalBrowsing.AddData.ViewModel
{
    /// <summary>
    /// Adds the portal at the typed address once it answers as a portal; PortalsAdded tells the
    /// caller whether one was added.
    /// </summary>
    public class AddPortalUrlViewModel : Common.ViewModel
    {
        private string _portalUrl;
        private string _errorMessage;

        public AddPortalUrlViewModel()
        {
            Commands.AddCommand("Add", async _ =>
            {
                if (!Uri.TryCreate(PortalManager.CorrectPortalUrl(PortalUrl), UriKind.Absolute, out var uri))
                {
                    ErrorMessage = Strings.PortalSelector_Invalid_Url;
                    return;
                }

                // The list is left unchanged for an address that does not answer as a portal.
                if (!await AfcSession.PortalManager.TestPortalAsync(uri) || AfcSession.PortalManager.AddPortalByUrl(uri) == null)
                {
                    ErrorMessage = Strings.PortalSelector_Invalid_PortalUrl;
                    return;
                }

                PortalsAdded = true;
                CloseTrigger = true;
            }, _ => !string.IsNullOrWhiteSpace(PortalUrl));
        }

        public bool PortalsAdded { get; private set; }

        public string PortalUrl
        {
            get => _portalUrl;
            set => Set(nameof(PortalUrl), ref _portalUrl, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(nameof(ErrorMessage), ref _errorMessage, value);
        }
    }
}
