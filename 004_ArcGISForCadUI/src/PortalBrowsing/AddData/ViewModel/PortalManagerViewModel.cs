using System.Collections.ObjectModel;
using ArcGISForCad.App;
using ArcGISForCad.Portal;
using ArcGISForCad.UI.PortalBrowsing.Utilities;

namespace ArcGISForCad.UI.PortalBrowsing.AddData.ViewModel
{
    /// <summary>
    /// The session's portal connections: choosing the current one and adding more through the
    /// add-portal dialog.
    /// </summary>
    public class PortalManagerViewModel : Common.ViewModel
    {
        private readonly IAddPortalHandler _addPortalHandler = new AddPortalChallenger();

        public PortalManagerViewModel()
        {
            Commands.AddCommand("AddPortal", async _ => await _addPortalHandler.AddPortalAsync());
        }

        /// <summary>
        /// This is the session's own collection, so portals added through the dialog show up here.
        /// </summary>
        public ObservableCollection<AfcPortal> Portals => AfcSession.PortalManager.Portals;

        public AfcPortal CurrentPortal
        {
            get => AfcSession.PortalManager.CurrentPortal;
            set
            {
                // Choosing the current portal again neither writes to the session nor notifies.
                if (Equals(value, AfcSession.PortalManager.CurrentPortal)) return;
                AfcSession.PortalManager.CurrentPortal = value;
                Notify();
            }
        }
    }
}
