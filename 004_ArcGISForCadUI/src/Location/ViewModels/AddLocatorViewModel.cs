/*
 * Backs a dialog for adding a locator by typing its URL. Each edit to the text recomputes
 * ValidUrl. The AddLocatorByUrl command asks the session's locator manager to create the locator.
 * On success it makes that locator current and sets CloseTrigger; otherwise it shows a localized
 * error. IsAddingLocator is true while the request runs, which disables the command.
 */
using System;
using ArcGISForCad.UI.Common;
using ArcGISForCad.App;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForCad.UI.Location.ViewModels
{
    class AddLocatorViewModel : ViewModel
    {
        #region Fields

        private string _urlText;
        private bool _isAddingLocator;
        private string _errorMessage;
        private bool _validUrl;

        #endregion

        #region Constructors

        public AddLocatorViewModel()
        {
            // The predicate blocks a second add while one is still awaiting, so repeated clicks do
            // not start parallel requests.
            Commands.AddCommand("AddLocatorByUrl", AddCommandByUrl, x => IsAddingLocator == false);
        }

        #endregion

        #region Properties

        public string UrlText
        {
            get { return _urlText; }
            set
            {
                Set(nameof(UrlText), ref _urlText, value);
                // Only an absolute URI counts as valid: a full address with a scheme passes, while
                // a bare host name without a scheme fails.
                ValidUrl = !string.IsNullOrEmpty(_urlText) && Uri.TryCreate(UrlText, UriKind.Absolute, out _);
            }
        }
        public bool IsAddingLocator
        {
            get { return _isAddingLocator; }
            set { Set(nameof(IsAddingLocator), ref _isAddingLocator, value); }
        }   

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { Set(nameof(ErrorMessage), ref _errorMessage, value); }
        }

        public bool ValidUrl
        {
            get { return _validUrl; }
            set { Set(nameof(ValidUrl), ref _validUrl, value); }
        }

        #endregion


        #region Methods
        /// <summary>
        /// This is async void, so the catch below is the only place a failure is seen. Both paths
        /// reset IsAddingLocator so the command becomes available again.
        /// </summary>
        private async void AddCommandByUrl(object obj)
        {
            try
            {
                IsAddingLocator = true;
                var locator = await AfcSession.LocatorManager.AddLocator(UrlText);
                if (locator != null)
                {
                    CloseTrigger = true;
                    AfcSession.LocatorManager.CurrentLocator = locator;
                }
                else
                {
                    ErrorMessage = Strings.Locate_UnableToCreate;
                }
                IsAddingLocator = false;
            }
            catch (Exception)
            {
                ErrorMessage = Strings.Locate_UnableToCreate;
                IsAddingLocator = false;
            }
        }
        #endregion


    }
}
