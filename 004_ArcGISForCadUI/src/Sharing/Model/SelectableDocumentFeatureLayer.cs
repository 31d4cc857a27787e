/*
 * Wraps a document feature layer as a selectable item for the sharing dialog. It adds a proposed
 * new name, a validity flag and an error text, and each setter raises a property-changed
 * notification only when the value actually differs. HasNameChange compares the layer's original
 * name with the proposed one.
 */
using System.Windows;
using ArcGISForCad.Common;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.Sharing.Model
{
    public class SelectableDocumentFeatureLayer : SelectableObject<AfcDocumentFeatureLayer>
    {
        public SelectableDocumentFeatureLayer(AfcDocumentFeatureLayer objectData) : base(objectData)
        {
        }
        public SelectableDocumentFeatureLayer(AfcDocumentFeatureLayer objectData, bool isSelected) : base(objectData, isSelected)
        {
            _originalName = objectData.Name;
            // The proposed name starts equal to the original, so HasNameChange stays false until
            // the user edits it.
            _proposedName = (string)_originalName;
        }

        public bool IsValid
        {
            get => _isValid;
            set
            {
                if (value == _isValid)
                {
                    return;
                }
                _isValid = value;
                OnPropertyChanged(nameof(IsValid));
            }
        }
        public string Error
        {
            get => _error; 
            set
            {
                if (value == _error)
                {
                    return;
                }
                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }
        public string ProposedName
        {
            get => _proposedName; 
            set
            {
                if (_proposedName == value)
                {
                    return;
                }
                _proposedName = value;
                OnPropertyChanged(nameof(ProposedName));
            }
        }
        /// <summary>
        /// Both sides are plain strings after the cast, so the comparison is case-sensitive; for
        /// example, renaming "Roads" to "roads" counts as a change.
        /// </summary>
        public bool HasNameChange => (string)_originalName != _proposedName;
        private readonly InsensitiveComparisonString _originalName;
        private string _proposedName;
        /// <summary>
        /// Starts true so a layer shows as valid until validation marks it otherwise.
        /// </summary>
        private bool _isValid = true;
        private string _error = string.Empty;
    }
}
