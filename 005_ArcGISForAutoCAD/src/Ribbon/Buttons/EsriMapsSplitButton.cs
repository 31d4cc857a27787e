/*
 * A large split button whose drop-down lists the portal's "Esri Maps" items. It is enabled only
 * when the portal manager contains ArcGIS Online and the network is connected. The list is not
 * built at construction. The first drop-down opening fetches the collection on the dispatcher
 * captured in the constructor and adds one EsriMapItemButton per item. The _isInitializing flag
 * and the existing-items check stop later openings from loading it again. The enabled state and
 * tooltip are recalculated both when the base calls UpdateButtonState and whenever the portal
 * manager reports a ContainsArcGISOnline change.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.DataPagination;
using ArcGISForCad.Map;
using ArcGISForCad.Portal;
using ArcGISForCad.Resources.Localization;
using Autodesk.Windows;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class EsriMapsSplitButton : VerticalLargeSplitButton
    {
        /// <summary>
        /// Captured on the thread that constructs the button. Later drop-down loads are invoked
        /// through it.
        /// </summary>
        private Dispatcher _currentDispatcher;
        /// <summary>
        /// True only while a load is in progress, so an opening that arrives during a load does
        /// nothing.
        /// </summary>
        private bool _isInitializing;

        protected override string ButtonId => "Esri_EsriMapsSplit";

        protected override string ButtonKeyTip => "EM";

        protected override string ButtonName => Strings.AfaButton_EsriMaps_Title;

        protected override string ButtonText => ButtonName;

        protected override string ButtonTooltipDescription => Strings.AfaButton_EsriMaps_ToolTipDescription;

        protected override string ButtonTooltipTitle => Strings.AfaButton_EsriMaps_Title;

        protected override bool DynamicState => true;

        protected override string ImagePathLarge => "Basemaps32.png";

        protected override string ImagePathSmall => "Basemaps16.png";

        protected override bool SynchWithCurrent => false;

        public EsriMapsSplitButton()
        {
            ShowToolTipOnDisabled = true;
            DropDownOpened += OnDropDownOpened;
            IsSplit = false;
            // Sets the initial enabled state only. The tooltip text that depends on this state is
            // set later by _updateButtonState.
            IsEnabled = AfcSession.PortalManager.ContainsArcGISOnline && NetworkMonitor.IsConnected();
            // Only a ContainsArcGISOnline change triggers a re-evaluation. Changes to other
            // properties are ignored.
            AfcSession.PortalManager.PropertyChanged += delegate (object sender, PropertyChangedEventArgs args)
            {
                if (args.PropertyName == "ContainsArcGISOnline")
                {
                    _updateButtonState();
                }
            };
            _currentDispatcher = Dispatcher.CurrentDispatcher;
        }

        protected async void OnDropDownOpened(object sender, EventArgs e)
        {
            // Loads only when no load is running and the drop-down is still empty. For example, a
            // second opening during a load sees _isInitializing true and returns.
            if (!(_isInitializing || Items.Any()))
            {
                _isInitializing = true;
                // InvokeAsync returns an operation whose result is the inner Task. The first await
                // gets that Task and the second waits for AddButtonsAsync to finish, so the flag
                // clears only after the items are added.
                await await _currentDispatcher.InvokeAsync(new Func<Task>(async delegate
                {
                    await AddButtonsAsync();
                }));
                _isInitializing = false;
            }
        }

        protected async Task AddButtonsAsync()
        {
            if (AfcSession.PortalManager.ContainsArcGISOnline)
            {
                AfcPortalItemCollection itemCollection = await AfcPortalItemCollection.CreateEsriMaps("Esri Maps");

                // A null collection adds nothing. Items stays empty, so the next opening tries the
                // load again.
                if (itemCollection == null)
                {
                    return;
                }
                // Each item button's constructor starts its own image load and event subscriptions
                // as the sequence is enumerated.
                var esriButtons = itemCollection.Select((AfcPortalItem item) => new EsriMapItemButton(item));
                foreach (EsriMapItemButton esriButton in esriButtons)
                {
                    Items.Add(esriButton);
                }
            }
        }

        protected sealed override void UpdateButtonState(AfcMap map)
        {
            _updateButtonState();
        }

        private void _updateButtonState()
        {
            IsEnabled = NetworkMonitor.IsConnected() && AfcSession.PortalManager.ContainsArcGISOnline;
            // The help link is attached only when ButtonHelpPath is non-null.
            var uri = ButtonHelpPath != null ? new Uri(ButtonHelpPath) : null;
            // The description depends on the IsEnabled value just computed. A disabled button
            // explains through Common_NoAgol.
            ToolTip = CreateToolTip(ButtonTooltipTitle, IsEnabled ? ButtonTooltipDescription : Strings.Common_NoAgol, uri);
            NotifyPropertyChanged("IsEnabled");
        }

        private void op(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "ContainsArcGISOnline")
            {
                _updateButtonState();
            }
        }
    }
}
