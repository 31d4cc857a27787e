/*
 * Lets the user pick a symbol type and descriptor for one feature schema in a document. Options
 * are held per type name. Choosing a type loads that type's stored default descriptor, and each
 * descriptor chosen is saved back as the new default. The Assign and Redraw commands pass the
 * document, schema, type and descriptor to the current session's FeatureLayerService.
 */
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.FeatureDataset.SelectSymbol
{
    public class SelectSymbolViewModel : Common.ViewModel
    {
        /// <summary>
        /// Plain public field with no change notification; the view writes it directly.
        /// </summary>
        public SelectSymbolActionEnum SelectedAction;

        private readonly IDictionary<string, ElementOptions> _options;
        private readonly IFeatureSchema _featureSchema;
        private readonly AfcDocument _afcDoc;
        private string _selectedSymbolDescriptor;
        private string _selectedSymbolType;

        /// <summary>
        /// Read from the current session on every access instead of being captured once.
        /// </summary>
        protected static ArcGISForCad.Services.IFeatureLayerService FeatureLayerService
        {
            get => ArcGISForCad.App.AfcSession.CurrentSession.FeatureLayerService;
        }

        public SelectSymbolViewModel
        (
            AfcDocument afcDoc,
            IFeatureSchema featureSchema,
            IDictionary<string, ElementOptions> elementOptionList,
            string defaultType
        )
        {
            _featureSchema = featureSchema;
            _afcDoc = afcDoc;
            _options = elementOptionList;

            // Must follow the _options assignment, because the setter indexes _options and also
            // sets SelectedSymbolDescriptor.
            SelectedSymbolType = defaultType;

            Commands.AddCommand("Assign", AssignCommand);
            Commands.AddCommand("Redraw", RedrawCommand);
        }

        private void RedrawCommand(object obj)
        {
            FeatureLayerService.RedrawFeatures(
                _afcDoc,
                _featureSchema,
                SelectedSymbolType,
                SelectedSymbolDescriptor);
        }

        private void AssignCommand(object obj)
        {
            FeatureLayerService.AssignSymbol(
                _afcDoc,
                _featureSchema,
                SelectedSymbolType,
                SelectedSymbolDescriptor);
        }

        public IReadOnlyList<string> SymbolTypes => _options.Keys.ToList();

        /// <summary>
        /// Safe to index because the SelectedSymbolType setter only stores a key that is present,
        /// or "Automatic".
        /// </summary>
        public bool HasMultipleOptions => _options[SelectedSymbolType].OptionList.Any();

        /// <summary>
        /// True when the type accepts a descriptor but offers no list, so the descriptor is entered
        /// as free text.
        /// </summary>
        public bool HasTextOption => _options[SelectedSymbolType].SupportsOptions &&
                                     !_options[SelectedSymbolType].OptionList.Any();

        public string OptionPrompt => _options[SelectedSymbolType].OptionPrompt;

        public IReadOnlyList<string> OptionsForType => _options[SelectedSymbolType].OptionList.ToList();

        public string SelectedSymbolDescriptor
        {
            get => _selectedSymbolDescriptor;
            set
            {
                // Saves a non-null choice as the type's default. For example, picking "x" under
                // type A, switching to B, and then back to A restores "x".
                if (value is not null) _options[SelectedSymbolType].DefaultOption = value;
                Set(nameof(SelectedSymbolDescriptor), ref _selectedSymbolDescriptor, value);
            }
        }

        public string SelectedSymbolType
        {
            get => _selectedSymbolType;
            set
            {
                // An unknown type name falls back to "Automatic", which must exist in the options
                // or the lookup below throws.
                if(_options.ContainsKey(value))
                {
                    Set(nameof(SelectedSymbolType), ref _selectedSymbolType, value);
                    // The type is set first because the descriptor setter writes to _options under
                    // the current SelectedSymbolType.
                    SelectedSymbolDescriptor = _options[value].DefaultOption;
                }
                else
                {
                    Set(nameof(SelectedSymbolType), ref _selectedSymbolType, "Automatic");
                    SelectedSymbolDescriptor = _options["Automatic"].DefaultOption;
                }
                // These properties are computed from the selected type, so the view is told to
                // re-read them after every type change.
                Notify(nameof(HasMultipleOptions));
                Notify(nameof(HasTextOption));
                Notify(nameof(OptionsForType));
                Notify(nameof(OptionPrompt));
            }
        }
    }
}
