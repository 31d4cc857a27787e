/*
 * Backs the dialog that publishes document feature layers as a feature service, holding the form's
 * bindable fields. The constructor lists the passed layers preselected and extra layers
 * unselected. UpdateUserInfo refills folders and groups from the current portal's user.
 * ValidateLayers first applies pending renames, then checks each selected layer for sharing, and
 * ValidateServiceName asks the portal whether Name is free. ToSharingOptions snapshots the
 * selected layers, selected groups and form values into a FeatureServiceItemSharingOptions at the
 * moment it is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Portal;
using ArcGISForCad.Sharing;
using ArcGISForCad.UI.Common;
using ArcGISForCad.UI.Sharing.Model;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForCad.UI.Sharing.ViewModel
{
    public class FeatureLayerShareViewModel : Common.ViewModel
    {
		private readonly AfcDocument _doc;
        public FeatureLayerShareViewModel(AfcDocument document, IReadOnlyList<AfcDocumentFeatureLayer> featureLayers, IReadOnlyList<AfcDocumentFeatureLayer> additionalLayers)
        {
			// The document is required because ValidateLayers later checks each selected layer
			// against it.
			this._doc = document ?? throw new ArgumentNullException("document");
            var featureLayersList = featureLayers ?? new List<AfcDocumentFeatureLayer>(0);
            // Null inputs become empty lists, and Except drops additional layers already in
            // featureLayers and repeated ones; e.g. featureLayers {A,B} and additional {B,C,C}
            // leave only C as an extra.
            var additionalLayersList = additionalLayers != null ? additionalLayers.Except(featureLayersList).ToList() : new List<AfcDocumentFeatureLayer>(0); ;
            
			// Layers passed as featureLayers start checked; the remaining additional layers start
			// unchecked.
			var selectableViewModels = new ObservableCollection<SelectableDocumentFeatureLayer>(featureLayersList.Select(f => new SelectableDocumentFeatureLayer(f, true)));
            selectableViewModels.Add(additionalLayersList.Select(f => new SelectableDocumentFeatureLayer(f, false)));
			SelectedFeatureLayers = selectableViewModels;
		}

        /// <summary>
        /// Filled by UpdateUserInfo; the checked entries become ShareWithGroups in
        /// ToSharingOptions.
        /// </summary>
        public ObservableCollection<SelectableObject<AfcPortalGroup>> Groups { get; set; } = new ObservableCollection<SelectableObject<AfcPortalGroup>>();
        public FeatureServiceItemSharingOptions ToSharingOptions()
        {
            // Only checked layers are published; unchecked rows are ignored.
            var layersList = new List<AfcDocumentFeatureLayer>(SelectedFeatureLayers.Where(g => g.IsSelected).Select(g => g.ObjectData));
            var result = new FeatureServiceItemSharingOptions(Name, CurrentPortal, layersList)
            {
                AddEditFields = EnableEditorTracking,
                EnableZDefaults = ApplyDefaultToFeaturesWithZ,
                DefaultZ = DefaultZ,
                ShareWithOrganization = ShareWithOrganization,
                ShareWithEveryone = ShareWithEveryone,
                CopyrightText = CopyrightText,
                Description = Description,
                OpenAsWebMap = OpenAsWebMap,
                ViewOnWeb = ViewOnWeb,
            };

            // The folder id is the Value of the chosen pair and is used only when it is not blank.
            if (!SelectedFolder.Equals(null) && !string.IsNullOrWhiteSpace(SelectedFolder.Value))
            {
                result.FolderId = SelectedFolder.Value;
            }
            // A new folder name is passed independently of FolderId, so both can be set at once.
            if (!string.IsNullOrWhiteSpace(CreateFolder))
            {
                result.Folder = CreateFolder;
            }

            var groupsList = new List<AfcPortalGroup>(Groups.Where(g=>g.IsSelected).Select(g=>g.ObjectData));
            result.ShareWithGroups = groupsList;

            // Tags is never null; the text is split on commas without trimming, so "roads, city"
            // gives "roads" and " city".
            result.Tags = new List<string>();
            if (!string.IsNullOrWhiteSpace(Tags))
            {
                result.Tags.AddRange(Tags.Split(','));
            }

            return result;
        }

		/// <summary>
		/// Notifies CurrentPortal first and clears groups and folders before checking sign-in, so a
		/// signed-out portal leaves Groups empty and PortalFolders null.
		/// </summary>
		internal async Task UpdateUserInfo()
		{
			Notify(nameof(CurrentPortal));
			Groups.Clear();
			PortalFolders = null;
			if (!CurrentPortal.IsSignedIn)
			{
				return;
			}
			PortalFolders = await CurrentPortal.User.GetUserFoldersAsync();
			Groups.Add(CurrentPortal.User.Groups.Select(g=>new SelectableObject<AfcPortalGroup>(g)));
			
		}

		/// <summary>
		/// Read live from the portal manager on each access, which is why UpdateUserInfo raises its
		/// change notification explicitly.
		/// </summary>
		public AfcPortal CurrentPortal => AfcSession.PortalManager.CurrentPortal;

        public ObservableCollection<SelectableDocumentFeatureLayer> SelectedFeatureLayers { get; }
        public Dictionary<string, string> PortalFolders
		{
			get => _portalFolders;
			set => Set(nameof(PortalFolders), ref _portalFolders, value);
		}
		private Dictionary<string, string> _portalFolders;

		public string Name
		{
			get => _name;
			set
			{
				// IsNameBlank is recomputed only when Set returns true.
				if (Set(nameof(Name), ref _name, value))
				{
					IsNameBlank = string.IsNullOrWhiteSpace(value);
				}
			}
		}
		private string _name;

		public string Description
		{
			get => _description;
			set => Set(nameof(Description), ref _description, value);
		}
		private string _description;

		public bool IsEditingSupported
		{
			get => _isEditingSupported;
			set => Set(nameof(IsEditingSupported), ref _isEditingSupported, value);
		}
		private bool _isEditingSupported = true;
		public string CopyrightText
		{
			get => _copyrightText;
			set => Set(nameof(CopyrightText), ref _copyrightText, value);
		}
		private string _copyrightText;

		public bool ShareWithEveryone
		{
			get => _shareWithEveryone;
			set
			{
				// Turning sharing with everyone on also turns on sharing with the organization;
				// turning it off leaves the organization flag as it is.
				if (Set(nameof(ShareWithEveryone), ref _shareWithEveryone, value))
				{
					if (ShareWithEveryone)
					{
						ShareWithOrganization = true;
					}
				}
			}
		}
		private bool _shareWithEveryone;
		public bool ShareWithOrganization
		{
			get => _shareWithOrganization;
			set => Set(nameof(ShareWithOrganization), ref _shareWithOrganization, value);
		}
		private bool _shareWithOrganization;

        public KeyValuePair<string, string> SelectedFolder
        {
            get => _selectedFolder;
            set => Set(nameof(SelectedFolder), ref _selectedFolder, value);
        }
        /// <summary>
        /// The default pair has a null Value, so with no folder picked FolderId stays unset.
        /// </summary>
        private KeyValuePair<string, string> _selectedFolder;
		public string CreateFolder
		{
			get => _createFolder;
			set => Set(nameof(CreateFolder), ref _createFolder, value);
		}
		private string _createFolder;
		public string Tags
		{
			get => _tags;
			set => Set(nameof(Tags), ref _tags, value);
		}
		private string _tags;
		public bool ApplyDefaultToFeaturesWithZ
		{
			get => _applyDefaultToFeaturesWithZ;
			set => Set(nameof(ApplyDefaultToFeaturesWithZ), ref _applyDefaultToFeaturesWithZ, value);
		}
		private bool _applyDefaultToFeaturesWithZ = true;
		public double DefaultZ
		{
			get => _defaultZ;
			set => Set(nameof(DefaultZ), ref _defaultZ, value);
		}
		private double _defaultZ;
		public bool EnableEditorTracking
		{
			get => _enableEditorTracking;
			set => Set(nameof(EnableEditorTracking), ref _enableEditorTracking, value);
		}
		private bool _enableEditorTracking = true;

		public bool IsNameBlank
		{
			get => _isNameBlank;
			set => Set(nameof(IsNameBlank), ref _isNameBlank, value);
		}
		private bool _isNameBlank;

		public bool NameIsNotAvailable
		{
			get => _nameIsNotAvailable;
			set => Set(nameof(NameIsNotAvailable), ref _nameIsNotAvailable, value);
		}
		private bool _nameIsNotAvailable;

		public bool ViewOnWeb
		{
			get => _viewOnWeb;
			set => Set(nameof(ViewOnWeb), ref _viewOnWeb, value);
		}
		private bool _viewOnWeb;
        public bool OpenAsWebMap
        {
            get => _openAsWebMap;
            set => Set(nameof(OpenAsWebMap), ref _openAsWebMap, value);
        }
        private bool _openAsWebMap = true;
		public bool AreSelectedLayersValid
		{
			get => _areSelectedLayersValid;
			set => Set(nameof(AreSelectedLayersValid), ref _areSelectedLayersValid, value);
		}
		private bool _areSelectedLayersValid = true;
		public bool NoLayersSelected
		{
			get => _noLayersSelected;
			set => Set(nameof(NoLayersSelected), ref _noLayersSelected, value);
		}
		private bool _noLayersSelected;
        /// <summary>
        /// Delegates to the current portal, using whatever Name currently holds.
        /// </summary>
        public bool ValidateServiceName()
		{
			
			return CurrentPortal.IsFeatureServiceNameAvailable(Name);
		}
		/// <summary>
		/// Every listed layer with a pending rename is renamed through the feature layer service,
		/// checked or not. The first rejected name marks that row invalid with the non-unique-name
		/// error and returns false at once, so later renames are not attempted.
		/// </summary>
		public bool ValidateLayers()
        {
            foreach (var selectedLayer in SelectedFeatureLayers)
            {
                if (selectedLayer.HasNameChange)
                {
                    var session = AfcSession.CurrentSession;
                    var fls = session.FeatureLayerService;
                    var doc = session.CurrentDocument;
                    var name = selectedLayer.ProposedName;
                    var dfl = selectedLayer.ObjectData;
                    if (!fls.TryChangeFeatureLayerName(doc, dfl, name))
                    {
                        selectedLayer.IsValid = false;
                        selectedLayer.Error = Strings.Error_NonUniqueLayerName;
                        return false;
                    }
                }
            }
			// ToDictionary throws if the same layer object appears twice among the checked rows.
			var layerValidationDict = SelectedFeatureLayers.Where(g => g.IsSelected).Select(g=>g.ObjectData).ToDictionary(g => g, g => g.ValidateForSharing(_doc));
			foreach (var selectedLayer in layerValidationDict.Keys)
			{
                // Each row's validity is overwritten with its layer's result, and rows that fail
                // get the locked-layer tooltip as their error.
                var itemViewModel = SelectedFeatureLayers.FirstOrDefault(g => g.ObjectData.Equals(selectedLayer));
                if(itemViewModel is object)
                {
                    itemViewModel.IsValid = layerValidationDict[selectedLayer];
                    if (!itemViewModel.IsValid)
                    {
                        itemViewModel.Error = Strings.Sharing_LockedLayer_ToolTip;
                    }
                }
			}
			// True only when every checked layer passed; with no layers checked, All returns true.
			return layerValidationDict.Values.All(g => g);
		}

	}
}
