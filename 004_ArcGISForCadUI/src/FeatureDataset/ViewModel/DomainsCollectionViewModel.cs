/*
 * Mirrors the domains of the active document into an observable list for binding, and refills it
 * whenever the session switches documents. Uninitialize must be called to detach from the session
 * event.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ArcGISForCad.App;
using ArcGISForCad.Document;
using ArcGISForCad.Domains;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    internal class DomainsCollectionViewModel : ArcGISForCad.UI.Common.ViewModel
    {
        public ObservableCollection<AfcDomain> Domains { get; }

        private DomainCollection _domainCollection;
        public DomainsCollectionViewModel(ArcGISForCad.Document.AfcDocument afcDoc)
        {
            // The domain collection is read once here; after that, this list is refreshed only
            // through DocumentChanged.
            _domainCollection = afcDoc.DomainCollection;
            AfcSession.CurrentSession.OnDocumentChanged += DocumentChanged;

            //Build the UI
            Domains = new ObservableCollection<AfcDomain>(_domainCollection.Domains);
        }

        /// <summary>
        /// Unhook from Events
        /// </summary>
        public void Uninitialize()
        {
            AfcSession.CurrentSession.OnDocumentChanged -= DocumentChanged;
        }

        private void DocumentChanged(object sender, AfcSession.DocumentChangedArgs documentChangedArgs)
        {
            // Cleared before the null checks, so a switch to no document, or to one without
            // domains, leaves the list empty.
            Domains.Clear();
            if (documentChangedArgs.NewDocument == null) { return; }
            _domainCollection = documentChangedArgs.NewDocument.DomainCollection;
            var domains = _domainCollection?.Domains;
            if (domains == null) { return; }
            Domains.Add(domains);
        }
    }

}
