using System;
using System.Threading.Tasks;
using ArcGISForCad.App;

namespace ArcGISForCad.Layers.FeatureLayers
{
    /// <summary>
    /// Moves a web feature layer of the current document to another branch version through the session's
    /// feature layer service, telling its progress as steps done of the total.
    /// </summary>
    public class AfcWebBranchVersioning
    {
        private readonly AfcWebFeatureLayer _layer;

        internal AfcWebBranchVersioning(AfcWebFeatureLayer layer) => _layer = layer;

        public async Task<bool> ChangeBranchVersionAsync(string branchName, Action<int, int> progress)
        {
            var session = AfcSession.CurrentSession;
            progress?.Invoke(0, 1);
            var result = await session.FeatureLayerService.ChangeBranchVersion(session.CurrentDocument, _layer, branchName);
            progress?.Invoke(1, 1);
            return result;
        }
    }
}
