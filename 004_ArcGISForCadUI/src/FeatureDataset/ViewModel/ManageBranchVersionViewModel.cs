/*
 * View model for choosing a branch version of a web feature layer. LoadLayerInfo runs first: it
 * records the layer's current branch, fetches the branch names, preselects the current branch if
 * listed, fills the display properties and raises notifications.
 * PopulateDisplayPropertiesFromSourceDictionary maps the upper-case property keys to localized
 * labels in a fresh ObservableDictionary and reruns ValidateBranch, which sets CanChangeToBranch.
 * The ChangeBranch command sets ClosedByChangeButton and CloseTrigger to true only when the chosen
 * branch differs from the current one.
 */
using ArcGISForCad.Common;
using ArcGISForCad.Layers.FeatureLayers;
using System.Collections.Generic;
using System.Threading.Tasks;
using ArcGISForCad.UI.Common;
using System.Linq;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    public class ManageBranchVersionViewModel : UI.Common.ViewModel
    {
        /// <summary>
        /// These keys are looked up in the dictionary from GetBranchVersionProperties and also make
        /// up nullBranchDict.
        /// </summary>
        private const string descriptionPropertyName = "DESCRIPTION";
        private const string accessPropertyName = "ACCESS";
        private const string namePropertyName = "NAME";
        private const string isLockedPropertyName = "IS_LOCKED";
        private const string lockOwnerPropertyName = "LOCK_OWNER";

        private string _selectedBranchName;
        private readonly AfcWebFeatureLayer _webFeatureLayerToBranch;
        private List<string> _branchVersions;
        private string _currentVersion;
        private bool _canChangeToBranch;
        private string _branchErrorMessage;
        private ObservableDictionary<string, string> _branchPropertiesDictionary;
        // Used to block nulls (otherwise load errors clear Manage BV not found temporarily => incorrect warning)
        Dictionary<string, string> nullBranchDict = new Dictionary<string, string> { { descriptionPropertyName, string.Empty }, { accessPropertyName, string.Empty }, { namePropertyName, string.Empty }, { isLockedPropertyName, string.Empty }, { lockOwnerPropertyName , string.Empty } };


        public ManageBranchVersionViewModel(AfcWebFeatureLayer webFeatureLayerToBranch)
        {
            _webFeatureLayerToBranch = webFeatureLayerToBranch;
            // The command is registered under this string key in Commands and runs
            // ExecuteChangeBranch.
            Commands.AddCommand("ChangeBranch", ExecuteChangeBranch);
        }

        public async Task LoadLayerInfo()
        {
            // The WaitCursor is disposed when the block ends, including when an awaited call
            // throws.
            using (new WaitCursor())
            {
                _currentVersion = _webFeatureLayerToBranch.BranchName;
                var resultBranchVersions = await _webFeatureLayerToBranch.GetBranchVersionNames();
                _branchVersions = resultBranchVersions.ToList();
                // If the current branch is not listed, _selectedBranchName keeps its earlier value
                // (null on first load), which makes BranchNotFound true.
                if (_branchVersions.Contains(_currentVersion))
                {
                    _selectedBranchName = _currentVersion;
                }

                await PopulateDisplayPropertiesFromSourceDictionary();


                // These properties are computed or set without their own notification, so bindings
                // are refreshed explicitly once loading finishes.
                Notify(nameof(BranchNotFound));
                Notify(nameof(BranchVersions));
                Notify(nameof(CurrentVersion));
                Notify(nameof(BranchProperties));
                Notify(nameof(Name));
            }
        }

        public string BranchErrorMessage
        {
            get => _branchErrorMessage;
            set => Set(nameof(BranchErrorMessage), ref _branchErrorMessage, value);
        }

        public List<string> BranchVersions => _branchVersions;

        public ObservableDictionary<string,string> BranchProperties
        {
            get => _branchPropertiesDictionary;
            private set => Set(nameof(BranchProperties), ref _branchPropertiesDictionary, value);
        }

        /// <summary>
        /// False before loading because BranchVersions is still null; after loading it is true only
        /// when nothing is selected.
        /// </summary>
        public bool BranchNotFound => BranchVersions != null && _selectedBranchName == null;

        public bool CanChangeToBranch
        {
            get => _canChangeToBranch;
            set => Set(nameof(CanChangeToBranch), ref _canChangeToBranch, value);
        }

        public bool ClosedByChangeButton { get; internal set; }

        /// <summary>
        /// Inserts the current branch name into the localized template.
        /// </summary>
        public string CurrentVersion => string.Format(Strings.BranchVersion_UI_Manage_CurrentVersion, _currentVersion);
        public string LayerName => _webFeatureLayerToBranch.Name;

        /// <summary>
        /// Name shares _selectedBranchName; setting it alone does not refresh BranchProperties or
        /// CanChangeToBranch, which change only when PopulateDisplayPropertiesFromSourceDictionary
        /// runs.
        /// </summary>
        public string Name { get => _selectedBranchName;
            set => Set(nameof(Name), ref _selectedBranchName , value);
        }

        public async Task PopulateDisplayPropertiesFromSourceDictionary()
        {
            Dictionary<string, string> purposeDictionary;
            // With no branch selected, the empty-valued nullBranchDict is used so all five labels
            // still appear with empty text.
            if (_selectedBranchName == null)
            {
                purposeDictionary = nullBranchDict;
            } else
            {
                purposeDictionary = await _webFeatureLayerToBranch.GetBranchVersionProperties(_selectedBranchName);
            }
            Notify(nameof(BranchNotFound));
            // A new dictionary replaces the old one, raising the BranchProperties change before
            // the rows are added.
            BranchProperties = new ObservableDictionary<string, string>();

            // Keys missing from the source dictionary are skipped; rows are added in the order
            // name, access, description, locked, lock owner.
            if (purposeDictionary.ContainsKey(namePropertyName))
                BranchProperties.Add(Strings.Common_Name, purposeDictionary[namePropertyName]);

            if (purposeDictionary.ContainsKey(accessPropertyName))
                BranchProperties.Add(Strings.BranchVersion_UI_Properties_AccessType, purposeDictionary[accessPropertyName]);

            if (purposeDictionary.ContainsKey(descriptionPropertyName))
                BranchProperties.Add(Strings.Common_Description, purposeDictionary[descriptionPropertyName]);
            
            if (purposeDictionary.ContainsKey(isLockedPropertyName))
                BranchProperties.Add(Strings.BranchVersion_UI_Properties_BranchIsLocked, purposeDictionary[isLockedPropertyName]);

            if (purposeDictionary.ContainsKey(lockOwnerPropertyName))
                BranchProperties.Add(Strings.BranchVersion_UI_Properties_LockOwner, purposeDictionary[lockOwnerPropertyName]);

            ValidateBranch(_selectedBranchName);
        }


        private void ExecuteChangeBranch(object commandParameter)
        {
            if (ValidateBranch(Name))
            {
                ClosedByChangeButton = true;
                CloseTrigger = true;
            }
            else
            {
                // A rejected branch leaves the window open and ClosedByChangeButton unchanged.
                CloseTrigger = false;
            }
        }

        private bool ValidateBranch(string branchName)
        {
            // Example: with current branch A, passing A or null sets CanChangeToBranch false and
            // returns false; passing B sets it true and returns true.
            if (branchName == _currentVersion || branchName == null)
            {
                CanChangeToBranch = false;
                return false;
            }
            else { CanChangeToBranch = true;  return true; }
        }
    }
}
