/*
 * Keeps the session's list of geocode locators and the current one. It restores both from app
 * settings at startup and writes them back on request. Adds are de-duplicated by service URL and
 * announced through ItemAdded; removals raise ItemRemoved. The world geocode service is the
 * fallback whenever nothing could be restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ArcGISForCad.Common;

namespace ArcGISForCad.Locators
{
    class LocatorManager : AggregateRoot, INotifyItemsModified<AfcLocator>
    {
        private static readonly Uri HttpsGeocodeServiceUrl = 
            new Uri("https://geocode.arcgis.com/arcgis/rest/services/World/GeocodeServer");

        private List<AfcLocator> _locators;
        private AfcLocator _currentLocator;

        public List<AfcLocator> Locators{ get { return _locators; } }
        public LocatorManager()
        {
            _locators = new List<AfcLocator>();
        }

        public AfcLocator CurrentLocator
        {
            get { return _currentLocator; }
            set { Set(nameof(CurrentLocator), ref _currentLocator, value); }
        }

        public event EventHandler<ItemAddedArgs<AfcLocator>> ItemAdded;
        public event EventHandler<ItemRemovedArgs<AfcLocator>> ItemRemoved;

        /// <summary>
        /// The explicit interface events forward to the public events, so handlers added through
        /// the interface or the class land in the same list.
        /// </summary>
        event EventHandler<ItemAddedArgs<AfcLocator>> INotifyItemsModified<AfcLocator>.ItemAdded
        {
            add { ItemAdded += value; }
            remove { ItemAdded -= value; }
        }

        event EventHandler<ItemRemovedArgs<AfcLocator>> INotifyItemsModified<AfcLocator>.ItemRemoved
        {
            add { ItemRemoved += value; }
            remove { ItemRemoved -= value; }
        }

        /// <summary>
        /// Blank input gives null without any network call; otherwise the new or already listed
        /// locator with the same URL is returned.
        /// </summary>
        public async Task<AfcLocator> AddLocator(string locatorUrl)
        {
            if (string.IsNullOrWhiteSpace(locatorUrl))
                return null;

            var locator = await AfcLocator.TryToCreateLocator(locatorUrl);
            return AddLocator(locator);

        }

        /// <summary>
        /// Null or unlisted locators are ignored. Removing the current locator moves the selection
        /// to the first remaining one, or to null when the list becomes empty.
        /// </summary>
        public void RemoveLocator(AfcLocator locator)
        {
            if (locator == null)
                return;
            if(!_locators.Contains(locator))
                return;

            this.Locators.Remove(locator);
            if(CurrentLocator == locator){
                CurrentLocator = _locators.FirstOrDefault();
            }
            var args = new ItemRemovedArgs<AfcLocator>
            {
                ModifiedItem = locator
            };
            ItemRemoved?.Invoke(this, args);
        }

        /// <summary>
        /// Rebuilds the saved list from scratch, so the order in settings follows the current list
        /// order.
        /// </summary>
        public void UpdateAppSettings()
        {
            App.AfcSession.CurrentSession.AppSettings.LocatorDtoList.Clear();
            foreach (var item in _locators)
            {                
                App.AfcSession.CurrentSession.AppSettings.LocatorDtoList.Add(item.LocatorDto);
            }
            App.AfcSession.CurrentSession.AppSettings.LastUsedLocatorName = CurrentLocator?.Name;
        }
        /// <summary>
        /// A URL already in the list returns that locator unchanged, even if the name differs. The
        /// world service URL always gets the fixed default name.
        /// </summary>
        internal AfcLocator AddLocator(Uri url, string name)
        {
            var locator = _locators.FirstOrDefault(p => p.LocatorUrl == url);

            if (locator != null)
                return locator;

            try
            {
                locator = url == HttpsGeocodeServiceUrl ? 
                    CreateDefaultLocator() : new AfcLocator(name, url);
                return AddLocator(locator);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// ItemAdded fires only when a locator is actually appended; duplicates by URL return the
        /// existing instance silently.
        /// </summary>
        internal AfcLocator AddLocator(AfcLocator locator)
        {
            if (locator == null)
                return null;

            var preExistingLayer = _locators.FirstOrDefault(p => p.LocatorUrl == locator.LocatorUrl);

            if (preExistingLayer != null)
                return preExistingLayer;

            try
            {
                _locators.Add(locator);
        
                var args = new ItemAddedArgs<AfcLocator>
                {
                    ModifiedItem = locator
                };
                ItemAdded?.Invoke(this, args);
        
                return locator;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Restores saved locators. It selects the one whose name exactly matches the last-used
        /// name, or else the last one restored. With none restored, or on any exception, it
        /// installs the default world locator.
        /// </summary>
        internal void Initialize()
        {
            Action initDefault = () =>
            {
                // CurrentLocator is set before the add. If the list already holds the world URL,
                // AddLocator returns that earlier instance, and the current value stays this new
                // object.
                CurrentLocator = CreateDefaultLocator();
                AddLocator(CurrentLocator);
            };
            try
            {
                foreach(var item in App.AfcSession.CurrentSession.AppSettings.LocatorDtoList)
                {
                    AddLocator(item.LocatorUrl, item.LocatorName);
                }
                if(_locators.Any())
                {
                    var locatorName = App.AfcSession.CurrentSession.AppSettings.LastUsedLocatorName;
                    if(!string.IsNullOrWhiteSpace(locatorName))
                    {
                        // Names can repeat, since they come from URL segments, so the first match
                        // wins; no match leaves null, which the next check replaces.
                        CurrentLocator = _locators.FirstOrDefault(p => p.Name.Equals(locatorName));
                    }

                    if (CurrentLocator == null)
                        CurrentLocator = _locators.Last();
                }
                else
                {
                    initDefault();
                }
            }
            catch (Exception) { initDefault(); }
        }

        private static AfcLocator CreateDefaultLocator()
        {
            return new AfcLocator("World Geocode Service", HttpsGeocodeServiceUrl);
        }
    }
}
