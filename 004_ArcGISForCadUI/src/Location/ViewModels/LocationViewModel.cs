/*
 * Drives the location search panel. It mirrors the session's locator list in Locators and keeps
 * SelectedLocator in step with the manager's current locator. A geocode search runs against the
 * current document whenever the locator changes or the Search command fires. Results are replaced
 * as a whole and announced through SearchResults. They are cleared when the search text is
 * emptied, when the document changes, or when the locator becomes null. The other commands
 * highlight a chosen result through the locator service, copy its label, open the add-locator
 * dialog or remove a locator by its URL.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.UI.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Locators;
using ArcGISForCad.UI.Location.Views;
using ArcGISForCad.Services;

namespace ArcGISForCad.UI.Location.ViewModels
{
    internal class LocationViewModel : ViewModel
    {
        #region Fields

        /// <summary>
        /// Replaced, never edited in place, so each change needs a Notify of SearchResults before
        /// bindings refresh.
        /// </summary>
        private List<AfcGeocodeResult> _searchResults;

        private ObservableCollection<AfcLocator> _locators;

        private AfcLocator _selectedLocator;

        private string _searchText;

        /// <summary>
        /// Performs highlighting and clearing against the document; the constructor rejects null.
        /// </summary>
        protected ILocatorService LocatorService;

        #endregion

        #region Constructors
        public LocationViewModel(ILocatorService locatorService)
        {
            // Goes through the setter. _searchText is still null here, so the clear-results branch
            // is not taken.
            SearchText = string.Empty;
            _searchResults = new List<AfcGeocodeResult>();
            LocatorService = locatorService ?? throw new ArgumentNullException("locatorService must not be null.");

            // Locator collection to display in combo box
            Locators = new ObservableCollection<AfcLocator>(AfcSession.LocatorManager.Locators);
            // An added locator is appended and selected. When the selected locator is removed, the
            // selection moves to the manager's current locator.
            AfcSession.LocatorManager.ItemAdded += (sender, args) => OnAddLocator(sender, args);
            AfcSession.LocatorManager.ItemRemoved += (sender, args) => OnRemoveLocator(sender, args);
            // Runs the setter, which writes back to the manager and calls Geocode. Geocode returns
            // early here because CurrentDocument is only set on the next lines.
            SelectedLocator = AfcSession.LocatorManager.CurrentLocator;

            // Remember the current document and register for document changes
            CurrentDocument = AfcSession.CurrentSession.CurrentDocument;
            AfcSession.CurrentSession.OnDocumentChanged += OnDocumentChanged;

            Commands.AddCommand("Search", x => Geocode());
            Commands.AddCommand("Clear", ClearHighlightResult);
            Commands.AddCommand("HighlightResult", HighlightResult);
            Commands.AddCommand("CopyResult", CopyResult);
            Commands.AddCommand("AddLocator", AddLocator);
            Commands.AddCommand("RemoveLocator", RemoveLocator);
        }
        #endregion

        #region Properties

        public AfcLocator SelectedLocator
        {
            get { return _selectedLocator; }
            set
            {
                // Set returns false for an unchanged value, so selecting the same locator again
                // neither rewrites the manager nor searches again.
                bool changed = Set(nameof(SelectedLocator), ref _selectedLocator, value);
                if (!changed)
                    return;

                // Update the Current Locator and do a new search if that's not blank
                AfcSession.LocatorManager.CurrentLocator = _selectedLocator;
                Geocode();

                // Reads back from the manager rather than the local value; if the manager ends up
                // with no current locator, the text and results are emptied.
                if (AfcSession.LocatorManager.CurrentLocator == null)
                {
                    ClearResults();
                    SearchText = string.Empty;
                }
            }
        }
        public ObservableCollection<AfcLocator> Locators
        {
            get { return _locators; }
            set { Set(nameof(Locators), ref _locators, value); }
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // If search text is cleared, also clear results
                if (string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(_searchText))
                {
                    ClearResults();
                }

                Set(nameof(SearchText), ref _searchText, value);
            }
        }

        /// <summary>
        /// Read-only view of a list that is swapped out rather than edited.
        /// </summary>
        public IReadOnlyList<AfcGeocodeResult> SearchResults
        {
            get { return _searchResults; }
        }

        ~LocationViewModel()
        {
            AfcSession.CurrentSession.OnDocumentChanged -= OnDocumentChanged;
        }
        #endregion

        #region Methods

        private void OnAddLocator(object sender, ItemAddedArgs<AfcLocator> args)
        {
            var locator = args.ModifiedItem;
            if (locator == null)
            {
                return;
            }

            Locators.Add(locator);
            // Selecting the new locator runs the setter, which makes it current and searches with
            // the existing text.
            SelectedLocator = locator;
        }

        private void OnRemoveLocator(object sender, ItemRemovedArgs<AfcLocator> args)
        {
            // Compares by URL rather than by reference. If both sides are null this also matches,
            // and the selection falls back to the manager's current locator.
            if (SelectedLocator?.LocatorUrl == args.ModifiedItem?.LocatorUrl)
            {
                SelectedLocator = AfcSession.LocatorManager.CurrentLocator;
            }

            // Remove uses equality and leaves the collection unchanged if the item is absent.
            Locators.Remove(args.ModifiedItem);
        }

        public void ClearResults()
        {
            // Let's make sure to notify the change
            _searchResults = new List<AfcGeocodeResult>();
            Notify(nameof(SearchResults));
        }

        private AfcDocument CurrentDocument { get; set; }

        /// <summary>
        /// SearchText is emptied before the document is swapped. The setter already clears results
        /// when the old text was non-empty; the explicit ClearResults covers the case where it was
        /// already empty.
        /// </summary>
        private void OnDocumentChanged(object sender, AfcSession.DocumentChangedArgs e)
        {
            // Clear search text on every document change
            SearchText = string.Empty;
            ClearResults();
            CurrentDocument = e.NewDocument;
        }

        /// <summary>
        /// This is async void, so an exception from the locator is caught here and leaves the
        /// results empty. A result from a slower search can also replace one from a later search.
        /// </summary>
        private async void Geocode()
        {
            // No need to wait on this, can run async in the background
            if (SelectedLocator == null)
            {
                return;
            }

            // Results are cleared before the document and text checks, so choosing a locator with
            // no document or with blank text still empties the list.
            ClearResults();

            if (CurrentDocument == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(SearchText))
            {
                return;
            }

            try
            {
                var result = await SelectedLocator.Geocode(SearchText, CurrentDocument, 0);
                if (result == null)
                {
                    return;
                }

                // Only the Values of the returned result are kept, copied into a fresh list.
                _searchResults = new List<AfcGeocodeResult>(result.Values);
                Notify(nameof(SearchResults));
            }
            catch (Exception)
            {
                // The search failed; the results stay empty.
            }
        }

        /// <summary>
        /// Does nothing unless there is a current document and the command parameter is an
        /// AfcGeocodeResult.
        /// </summary>
        private void HighlightResult(object param)
        {
            if (CurrentDocument == null)
            {
                return;
            }

            var searchResult = param as AfcGeocodeResult;
            if (searchResult == null)
            {
                return;
            }

            LocatorService.HighlightResult(CurrentDocument, searchResult);
        }

        private void ClearHighlightResult(object param)
        {
            LocatorService.ClearResult(CurrentDocument);
        }


        private void CopyResult(object o)
        {
            var result = o as AfcGeocodeResult;
            // A missing result or a null label is ignored, because the clipboard call needs text.
            if (result?.Label == null)
            {
                return;
            }

            Clipboard.SetText(result.Label);
        }

        private void AddLocator(object obj)
        {
            // The dialog is modal, so comparing the count before and after tells whether the
            // locator list grew while it was open.
            var locatorCount = Locators.Count;
            var viewModel = new AddLocatorViewModel();
            var window = new AddLocatorView() { DataContext = viewModel };
            window.ShowDialog();
            if (locatorCount == Locators.Count)
            {
                return;
            }

            // Re-reads the manager's current locator, which the dialog sets when an add succeeds.
            SelectedLocator = AfcSession.LocatorManager.CurrentLocator;
        }

        private void RemoveLocator(object obj)
        {
            // The parameter is expected to be the locator's Uri. The matching entry, or null when
            // none matches, is passed to the manager.
            var locatorUri = obj as Uri;

            // Look up the locator by its URL, then remove it
            var locatorToRemove = Locators.FirstOrDefault(l => l.LocatorUrl == locatorUri);
            AfcSession.LocatorManager.RemoveLocator(locatorToRemove);
        }
        #endregion
    }
}
