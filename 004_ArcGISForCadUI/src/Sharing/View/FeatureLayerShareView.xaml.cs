/*
 * Drives a dialog with three steps: portal selection, an optional document feature layer
 * selection, and the main share step. Each Activate method hides the other two panels and relabels
 * the Cancel and Next buttons. The click handlers choose the next step by comparing each button's
 * current label with localized strings, so the label and _isSelectingLayers together hold the step
 * state. Layer selection only comes into play when the view model holds more than one selected
 * feature layer. DialogResult becomes true only after the name, service name and layers all pass
 * validation.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.Sharing.ViewModel;

namespace ArcGISForCad.UI.Sharing.View
{
    public partial class FeatureLayerShareView
    {
        /// <summary>
        /// True only while the layer selection step is shown; this matters because both the portal
        /// step and the layer step label Next as Next.
        /// </summary>
        private bool _isSelectingLayers;

        public FeatureLayerShareView(
            FeatureLayerShareViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
        }

        /// <summary>
        /// Casts DataContext on each access, so it relies on DataContext still being the view model
        /// passed to the constructor.
        /// </summary>
        private FeatureLayerShareViewModel ViewModel => (FeatureLayerShareViewModel) this.DataContext;

        private void SetDialogResultAndClose(bool result)
        {
            this.DialogResult = result;
            this.Close();
        }

        public void CancelAndClose() => this.SetDialogResultAndClose(false);

        private void ActivateDocumentFeatureLayerSelectionStep()
        {
            _isSelectingLayers = true;
            this.PortalSelectionDockPanel.Visibility = Visibility.Collapsed;
            this.MainContentControl.Visibility = Visibility.Collapsed;
            this.DocumentFeatureLayerSelectorControl.Visibility = Visibility.Visible;
            this.CancelButton.Content = Strings.Common_Back;
            this.NextButton.Content = Strings.Common_Next;
        }

        private void ActivateMainStep()
        {
            _isSelectingLayers = false;
            this.DocumentFeatureLayerSelectorControl.Visibility = Visibility.Collapsed;
            this.PortalSelectionDockPanel.Visibility = Visibility.Collapsed;
            this.MainContentControl.Visibility = Visibility.Visible;
            this.CancelButton.Content = Strings.Common_Back;
            this.NextButton.Content = Strings.Sharing_Share;
        }

        private void ActivatePortalSelectionStep()
        {
            _isSelectingLayers = false;
            this.DocumentFeatureLayerSelectorControl.Visibility = Visibility.Collapsed;
            this.MainContentControl.Visibility = Visibility.Collapsed;
            this.PortalSelectionDockPanel.Visibility = Visibility.Visible;
            this.CancelButton.Content = Strings.Common_Cancel;
            this.NextButton.Content = Strings.Common_Next;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only the portal step shows Cancel, so this closes the dialog with a false result.
            if ((string) CancelButton.Content == Strings.Common_Cancel)
            {
                CancelAndClose();
                return;
            }
            if ((string)CancelButton.Content == Strings.Common_Back)
            {
                // Back goes to the portal step from the layer step, or from the main step when one
                // layer or none needs no selection; with several layers, Back from the main step
                // returns to layer selection.
                if (_isSelectingLayers || !ShouldShowLayerSelection)
                {
                    ActivatePortalSelectionStep();   
                }
                else
                {
                    ActivateDocumentFeatureLayerSelectionStep();    
                }
            }
        }

        /// <summary>
        /// For example, two selected feature layers give true and one gives false.
        /// </summary>
        private bool ShouldShowLayerSelection => this.ViewModel.SelectedFeatureLayers.Count > 1;

        private async void NextButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only the main step shows Share; checks run in order (blank name, service name,
            // layers), and each failure sets a view model flag and keeps the dialog open.
            if ((string) NextButton.Content == Strings.Sharing_Share)
            {
                if (string.IsNullOrWhiteSpace(this.ViewModel.Name))
                {
                    this.ViewModel.IsNameBlank = true;
                }
                else if (this.ViewModel.ValidateServiceName())
                {
                    if (this.ViewModel.ValidateLayers())
                    {
                        this.SetDialogResultAndClose(true);   
                    }
                    else
                    {
                        this.ViewModel.AreSelectedLayersValid = false;
                        // With several layers, returns to the selection step so the user can
                        // change the choice.
                        if (ShouldShowLayerSelection)
                        {
                            ActivateDocumentFeatureLayerSelectionStep();
                        }
                    }
                }
                else
                {
                   this.ViewModel.NameIsNotAvailable = true;
                }
            }
            else if (((string)NextButton.Content == Strings.Common_Next && _isSelectingLayers) || !ShouldShowLayerSelection)
            {
                if (_isSelectingLayers)
                {
                    // At least one layer must be checked; otherwise the flag is raised and the
                    // step stays put.
                    if (this.ViewModel.SelectedFeatureLayers.Count(
                        g => g.IsSelected) == 0)
                    {
                        this.ViewModel.NoLayersSelected = true;
                        return;
                    }
                    this.ViewModel.NoLayersSelected = false;   
                }
                // The wait cursor covers the awaited user info refresh before the main step
                // appears.
                Mouse.OverrideCursor = Cursors.Wait;
                await this.ViewModel.UpdateUserInfo();
                ActivateMainStep();
                Mouse.OverrideCursor = null;
            }
            else
            {
                // Portal step with more than one layer: go to layer selection next.
                this.ActivateDocumentFeatureLayerSelectionStep();
            }
        }
    }
}
