using System;
using ArcGISForCad.Features;

namespace ArcGISForCad.UI.FeatureDataset.Model
{
    /// <summary>
    /// One attachment as listed in the attachments window: its name and the address it is shown from.
    /// </summary>
    public class AttachmentDataModel : IFeatureAttachment
    {
        private AttachmentDataModel(string name, Uri attachmentUrl)
        {
            Name = name;
            AttachmentUrl = attachmentUrl;
        }

        public string Name { get; }

        public Uri AttachmentUrl { get; }

        public static AttachmentDataModel Create(AfcFeatureAttachment attachment) =>
            new AttachmentDataModel(attachment.Name, new Uri(attachment.RestLink));
    }
}
