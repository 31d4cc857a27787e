using System.Collections.Generic;
using System.Threading.Tasks;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    /// <summary>
    /// Creates a branch version of a web feature layer; the caller reads the outcome after the
    /// dialog closes.
    /// </summary>
    public class BranchVersionViewModel : Common.ViewModel
    {
        private readonly AfcWebFeatureLayer _webFeatureLayer;
        private string _branchName;

        public BranchVersionViewModel(AfcWebFeatureLayer webFeatureLayer)
        {
            _webFeatureLayer = webFeatureLayer;
            Commands.AddCommand("Create", _ => Create(), _ => !string.IsNullOrWhiteSpace(BranchName));
        }

        public string LayerName => _webFeatureLayer.Name;

        public string BranchName
        {
            get => _branchName;
            set => Set(nameof(BranchName), ref _branchName, value);
        }

        public string Description { get; set; }

        public IReadOnlyList<BranchVersionAccessTypeEnum> AccessTypes { get; } = new[]
        {
            BranchVersionAccessTypeEnum.Public, BranchVersionAccessTypeEnum.Protected, BranchVersionAccessTypeEnum.Private
        };

        public BranchVersionAccessTypeEnum AccessType { get; set; } = BranchVersionAccessTypeEnum.Private;

        public bool ChangeToNewVersion { get; set; }

        public bool ClosedByCreateButton { get; private set; }

        public bool CreationSuccess { get; private set; }

        public string CreatedBranchName { get; private set; }

        /// <summary>
        /// Runs while the dialog closes, so the outcome is set before the caller reads it; the
        /// request runs off the UI thread, which waits for it.
        /// </summary>
        private void Create()
        {
            ClosedByCreateButton = true;
            using (new WaitCursor())
            {
                CreatedBranchName = Task.Run(() => _webFeatureLayer.CreateBranchVersion(BranchName, Description, AccessType)).GetAwaiter().GetResult();
            }

            CreationSuccess = !string.IsNullOrEmpty(CreatedBranchName);
        }
    }
}
