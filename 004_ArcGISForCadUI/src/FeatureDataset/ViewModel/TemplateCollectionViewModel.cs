/*
 * Backs the template panel. It loads the template folders from the template service once, at
 * construction, and offers commands to import the selected template and to add a new feature layer
 * to the current document.
 */
using ArcGISForCad.App;
using ArcGISForCad.Services;
using ArcGISForCad.Templates;
using ArcGISForCad.UI.Common;
using ArcGISForCad.UI.FeatureDataset.Model;
using System;
using System.Collections.ObjectModel;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    public class TemplateCollectionViewModel : Common.ViewModel
    {
        private readonly ITemplateService _templateService;
        private static IFeatureLayerService FeatureLayerService => AfcSession.CurrentSession.FeatureLayerService;

        private ITemplate _selectedTemplate;

        public TemplateCollectionViewModel(ITemplateService templateService)
        {
            if (templateService == null)
            {
                throw new ArgumentNullException();
            }

            _templateService = templateService;

            // A one-time snapshot; templates added to the service later appear only if
            // TemplateFolders is replaced.
            TemplateFolders = new ObservableCollection<ArcGISForCad.Templates.ITemplateFolder>(_templateService.GetTemplates());

            Commands.AddCommand("Import", new Action<object>(ImportTemplateAsync));
            Commands.AddCommand("NewFeatureLayer", new Action<object>(NewFeatureLayer));
        }

        /// <summary>
        /// Async void so it can serve as a command handler. Failures are written only to debug
        /// output, so a failed import shows nothing to the user.
        /// </summary>
        internal async void ImportTemplateAsync(object x)
        {
            try
            {
                await _templateService.ImportTemplateAsync(SelectedTemplate);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
            }
        }


        private bool _isCreatingNewLayer;

        private void NewFeatureLayer(object x)
        {
            if (AfcSession.CurrentSession.CurrentDocument == null)
            {
                return;
            }

            // The flag is raised only while the synchronous call runs, and it is not reset if that
            // call throws.
            IsCreatingNewLayer = true;
            FeatureLayerService?.AddNewDocumentFeatureLayer(AfcSession.CurrentSession.CurrentDocument);
            IsCreatingNewLayer = false;
        }

        public bool IsCreatingNewLayer
        {
            get => _isCreatingNewLayer;
            set => Set(nameof(IsCreatingNewLayer), ref _isCreatingNewLayer, value);
        }

        public ObservableCollection<ITemplateFolder> TemplateFolders
        {
            get;
            set;
        }

        public ITemplate SelectedTemplate
        {
            get => _selectedTemplate;
            set => Set(ref _selectedTemplate, value);
        }
    }
}
