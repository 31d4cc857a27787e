/*
 * View model for one feature's attachments in a web feature layer, built only through
 * CreateAttachmentsInstance, which wraps each AfcFeatureAttachment as an AttachmentDataModel
 * sorted by name. NoAttachment drives DeleteEnabled and the stored delete tooltip. The layer's
 * IsLocked flag overrides the delete and add getters. Changing SelectedItem also notifies
 * IsAttachmentSelected, and AttachmentUri reads the URL of the selected item when it is an
 * AttachmentDataModel.
 */
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.Common;
using ArcGISForCad.UI.FeatureDataset.Model;
using System;
using System.Collections.Generic;
using System.Linq;


namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    public class AttachmentsViewModel : Common.ViewModel
    {
        private IReadOnlyList<AttachmentDataModel> _attachments;

        private IFeatureAttachment _selectedItem;

        private long _gisFeatureId;

        private AfcWebFeatureLayer _webLayer;
        private bool _hasAttachment;
        private bool _deleteEnabled;
        private string _deleteTooltip;

        public AfcWebFeatureLayer WebLayer { get { return _webLayer; } }

        public long GisFeatureId { get { return _gisFeatureId; } }
        public bool IsReadOnly { get { return _webLayer.IsLocked; } }

        private AttachmentsViewModel(IReadOnlyList<AttachmentDataModel> attachments, long gisFeatureId, AfcWebFeatureLayer webFeatureLayer)
        {
            // A null list becomes an empty one, so NoAttachment below is true.
            _attachments = attachments ?? new List<AttachmentDataModel>();
            _gisFeatureId = gisFeatureId;
            _webLayer = webFeatureLayer;
            // Worked case: _hasAttachment starts false, so with zero attachments setting
            // NoAttachment to true returns early and DeleteEnabled keeps its default false; with
            // one or more, _hasAttachment becomes true and DeleteEnabled true.
            NoAttachment = !_attachments.Any();
        }

        public Uri AttachmentUri
        {
            get
            {
                // A selected item that is not an AttachmentDataModel yields a null URI.
                var attachment = SelectedItem as AttachmentDataModel;

                return attachment?.AttachmentUrl;
            }
        }

        public bool NoAttachment
        {
            get => !_hasAttachment;
            set
            {

                // The getter is the negation of _hasAttachment, so this equality means the value
                // is unchanged.
                if (_hasAttachment == !value)
                {
                    return;
                }

                _hasAttachment = !value;
                DeleteEnabled = _hasAttachment;
                
                if(value)
                {
                    DeleteTooltip = Strings.Attachments_FeatureHasNoAttachments;
                }

                if(!value)
                {
                    DeleteTooltip = Strings.Attachments_DeleteAttachment;
                }

                Notify();
            }
        }

        public bool DeleteEnabled
        {
            // A locked layer disables delete whatever the stored flag says.
            get => !_webLayer.IsLocked && _deleteEnabled;
            set
            {

                if (_deleteEnabled == value)
                {
                    return;
                }

                _deleteEnabled = value;
                Notify();
            }
        }
        public string DeleteTooltip
        {
            get
            {
                // The getter derives the text from the lock state and NoAttachment; the value
                // stored by the setter serves only the change check and the notification.
                if (_webLayer.IsLocked) return Strings.Common_LayerIsLocked;
                if (NoAttachment) return Strings.Attachments_FeatureHasNoAttachments;
                return Strings.Attachments_DeleteAttachment;
            }
            set
            {

                if (_deleteTooltip == value)
                {
                    return;
                }

                _deleteTooltip = value;
                Notify();
            }
        }

        public string AddTooltip
        {
            get
            {
                if(_webLayer.IsLocked)
                {
                    return Strings.Common_LayerIsLocked;
                }
                return Strings.Attachments_AddAttachment;
            }

        }

        public static AttachmentsViewModel CreateAttachmentsInstance(
            IReadOnlyList<AfcFeatureAttachment> attachments, AfcWebFeatureLayer webFeatureLayer, long gisFeatureId)
        {
            // attachments must be non-null here because Select is called on it directly; ordering
            // uses the wrapped Name.
            return new AttachmentsViewModel(
                attachments
                    .Select(x => AttachmentDataModel.Create(x))
                    .OrderBy(x => x.Name)
                    .ToList(),
                gisFeatureId,
                webFeatureLayer);
        }

        public IReadOnlyList<AttachmentDataModel> Attachments
        {
            get => _attachments;
            set
            {
                if (!Set(nameof(Attachments), ref _attachments, value))
                {
                    return;
                }

                _attachments = value;
                Notify(nameof(Attachments));
            }
        }
        /// <summary>
        /// True only when the current selection is an AttachmentDataModel, which is the same test
        /// AttachmentUri uses.
        /// </summary>
        public bool IsAttachmentSelected => SelectedItem is AttachmentDataModel;

        public IFeatureAttachment SelectedItem
        {
            get => _selectedItem;
            set
            {
                Set(nameof(SelectedItem), ref _selectedItem, value);
                // Raised on every set because IsAttachmentSelected is derived from SelectedItem
                // and has no setter of its own.
                Notify(nameof(IsAttachmentSelected));
            }
        }
    }
}
