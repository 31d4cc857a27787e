/*
 * Keeps domains keyed by name and reports each add and remove attempt through events. The same
 * events are also exposed under the notification interface's names. An add converts the DTO into a
 * domain and tries to insert it. A remove looks the domain up by name first so it can be reported.
 * Either way the event fires even when the change fails, carrying a null item, and the caller gets
 * null or false.
 */
using System;
using System.Linq;
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Rest.FeatureService;

[assembly: CLSCompliant(false)]
namespace ArcGISForCad.Domains
{
    public class DomainCollection : INotifyItemsModified<AfcDomain>
    {
        public UniqueCollection<string, AfcDomain> Domains { get; } =
            new UniqueCollection<string, AfcDomain>(); //{Name, Domain}
        
        /// <summary>
        /// Instances can be created only inside this assembly.
        /// </summary>
        internal DomainCollection() {}

        public event EventHandler<ItemAddedArgs<AfcDomain>> OnDomainAdded;

        public event EventHandler<ItemRemovedArgs<AfcDomain>> OnDomainRemoved;
        /// <summary>
        /// The interface events forward to the public events, so handlers attached either way share
        /// one subscriber list.
        /// </summary>
        event EventHandler<ItemAddedArgs<AfcDomain>> INotifyItemsModified<AfcDomain>.ItemAdded
        {
            add => OnDomainAdded += value;
            remove => OnDomainAdded -= value;
        }
        event EventHandler<ItemRemovedArgs<AfcDomain>> INotifyItemsModified<AfcDomain>.ItemRemoved
        {
            add => OnDomainRemoved += value;
            remove => OnDomainRemoved -= value;
        }

        public AfcDomain AddDomain(AfcDomainDto domainDto)
        {
            if (domainDto == null) return null;
            AfcDomain cadDomain = AfcDomain.CreateCadDomain(domainDto);
            var args = new ItemAddedArgs<AfcDomain>
            {
                ModifiedItem = Domains.InsertObject(cadDomain) ? cadDomain : null
            };
            OnDomainAdded?.Invoke(this, args);
            return args.ModifiedItem;
            
        }
        public bool DeleteDomain(string name)
        {
            // Fetched before removal so the removed domain can still be passed in the event.
            AfcDomain cadDomain = Domains[name];
            var args = new ItemRemovedArgs<AfcDomain>
            {
                ModifiedItem = Domains.RemoveObject(name) ? cadDomain : null
            };
            OnDomainRemoved?.Invoke(this, args);
            return args.ModifiedItem != null;
        }
        public void LoadDomains(FeatureServiceLayerProperties layerProperties)
        {
            if (layerProperties == null) return;
            var cadDomains = layerProperties.GetDomainTemplates();
            // Null templates are skipped. Duplicates are rejected by AddDomain without stopping
            // the loop.
            foreach (var domainTemplate in cadDomains.Where(template => template != null))
            {
                 AddDomain(domainTemplate);
            }
        }
        
    }
}
