/*
 * Wraps a runtime attachment of one feature in a web feature layer, exposing its metadata and data
 * stream and building a REST URL for it from the layer's service address, branch name and any
 * stored token.
 */
using System.IO;
using System.Threading.Tasks;

using Esri.ArcGISRuntime.Data;

using ArcGISForCad.Authentication;
using ArcGISForCad.Layers.FeatureLayers;

namespace ArcGISForCad.Features
{
    public class AfcFeatureAttachment : IFeatureAttachment
    {
        Attachment _runtimeAttachment;
        AfcWebFeatureLayer _layer;

        internal AfcFeatureAttachment(Attachment runtimeAttachment, long featureId, AfcWebFeatureLayer parentLayer)
        {
            _runtimeAttachment = runtimeAttachment;
            FeatureId = featureId;
            _layer = parentLayer;
        }

        public string Name { get { return  _runtimeAttachment.Name; } }
        public long FeatureId { get; set; }
        public long AttachmentId { get { return _runtimeAttachment.Id; } }
        public string ContentType { get { return _runtimeAttachment.ContentType; } }

        /// <summary>
        /// Each read of this property calls the runtime's GetDataAsync again rather than reusing a
        /// stored task.
        /// </summary>
        public Task<Stream> GetDataAsync { get { return _runtimeAttachment.GetDataAsync(); } }

        public string RestLink
        {
            get {
                // For example, service ".../FeatureServer/0", feature 12 and attachment 3 with
                // branch "b" give ".../FeatureServer/0/12/attachments/3?gdbVersion=b", followed by
                // "&token=..." when a token is found.
                string restLink = _layer.ServiceUri.AbsoluteUri + string.Format("/{0}/attachments/{1}", FeatureId, AttachmentId);
                string queryStr = string.Empty;
                if (!string.IsNullOrEmpty(_layer.BranchName))
                {
                    queryStr += string.Format("?gdbVersion={0}", _layer.BranchName);
                }
                string token = CredentialHelper.TryGetRawToken(_layer.ServiceUri);
                if (!string.IsNullOrEmpty(token))
                {
                    // The token starts the query with "?" when there is no branch parameter, and
                    // otherwise joins it with "&".
                    queryStr += (queryStr.Length > 0 ? "&" : "?") + "token=" + token;
                }
                return restLink + queryStr;
            }
        }
    }
}
