/*
 * Backs a dialog that adds a layer from a service URL the user types. The AddData command is
 * enabled only while Url parses as an absolute URI and no add is running. Running it validates the
 * URL through RuntimeLayerFactory, then passes the URL to the injected add callback along with the
 * constructor's domain and template collections, the definition query and the branch name. Success
 * raises CloseTrigger; any failure shows a localized message and turns IsAdding back off.
 */
using System;
using System.Threading.Tasks;
using ArcGISForCad.Domains;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.MapLayers.ViewModels
{
    internal class AddDataByUrlViewModel : ViewModel
    {
        /// <summary>
        /// Injected callback that performs the add, returning whether it succeeded; its arguments
        /// are, in order, URL, domains, templates, definition query and branch name.
        /// </summary>
        private readonly Func<string, DomainCollection, AfcFeatureLayerPropertyTemplateCollection, string, string, Task<bool>>
            _addServiceAction;

        #region Private Fields

        private string _url;
        private string _errorMessage;
        private string _branchName;
        private string _definitionQuery;

        private bool _isAdding;

        private bool _containsError;

        #endregion Private Fields

        #region Private Properties

        /// <summary>
        /// Serves as the AddData command's can-execute test: a relative text such as services/x, an
        /// empty Url, or any URL while IsAdding is true makes it false.
        /// </summary>
        private bool _canSet => Uri.TryCreate(Url, UriKind.Absolute, out _) && !IsAdding;

        #endregion Private Properties

        #region Constructors

        public AddDataByUrlViewModel(Func<string, DomainCollection, AfcFeatureLayerPropertyTemplateCollection, string, string, Task<bool>> addServiceAction,
            DomainCollection domainCollection, AfcFeatureLayerPropertyTemplateCollection templateCollection)
        {
            _addServiceAction = addServiceAction ?? throw new ArgumentException("addServiceAction must not be null.");


            // The domain and template collections are captured once here and passed unchanged to
            // every add attempt.
            Commands.AddCommand("AddData", async o =>
            {
                await AddData(o, domainCollection, templateCollection);
            }, _ => _canSet);
        }

        #endregion Constructors

        #region Public Properties

        public string Url
        {
            get => _url;
            set
            {
                // The message is blanked only when Url actually changes while ContainsError is
                // set.
                if (Set(nameof(Url), ref _url, value) && ContainsError)
                {
                    SetError(string.Empty);
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;

            set => Set(nameof(ErrorMessage), ref _errorMessage, value);
        }

        public bool ContainsError
        {
            get => _containsError;

            private set => Set(nameof(ContainsError), ref _containsError, value);
        }


        public string BranchName
        {
            get => _branchName;
            set => Set(nameof(BranchName), ref _branchName, value);
        }


        public string DefinitionQuery
        {
            get => _definitionQuery;
            set => Set(nameof(DefinitionQuery), ref _definitionQuery, value);
        }

        public bool IsAdding
        {
            get => _isAdding;

            private set => Set(nameof(IsAdding), ref _isAdding, value);
        }

        #endregion Public Properties


        #region Private Methods

        private async Task AddData(object obj, DomainCollection domainCollection, AfcFeatureLayerPropertyTemplateCollection templateCollection)
        {
            // Set first so that _canSet reports false while this add is awaiting validation and
            // the callback.
            IsAdding = true;
            SetError(string.Empty);
            if (Uri.TryCreate(Url, UriKind.Absolute, out _))
            {
                try
                {
                    // Both this validation and the add callback may throw; the catch below turns
                    // any exception into the generic localized message.
                    var validationInfo = await RuntimeLayerFactory.ValidateRuntimeLayer(Url);

                    if (validationInfo.IsValid)
                    {
                        if (await _addServiceAction(Url, domainCollection, templateCollection, DefinitionQuery, BranchName))
                        {
                            // IsAdding is left true on success, so the command stays disabled
                            // while the dialog closes.
                            CloseTrigger = true;
                        }
                        else
                        {
                            SetError(Strings.AddDataByUrl_UnableToAddDataByUrl);
                            IsAdding = false;
                        }
                    }
                    else
                    {
                        // This runs only when validation fails, so no error text is set when the
                        // dialog is closing.
                        IsAdding = false;
                        // A blank validation message falls back to the generic localized text.
                        SetError(string.IsNullOrWhiteSpace(validationInfo.ErrorMessage)
                            ? Strings.AddDataByUrl_UnableToAddDataByUrl
                            : validationInfo.ErrorMessage);
                    }
                }
                catch (Exception)
                {
                    SetError(Strings.AddDataByUrl_UnableToAddDataByUrl);
                    IsAdding = false;
                }
            }
            else
            {
                SetError(Strings.Error_InvalidUrl);
                IsAdding = false;
            }
        }

        /// <summary>
        /// ContainsError is set to true on every call, including calls with an empty message.
        /// </summary>
        private void SetError(string errorMessage)
        {
            ErrorMessage = errorMessage;
            ContainsError = true;
        }

        #endregion Private Methods
    }
}
