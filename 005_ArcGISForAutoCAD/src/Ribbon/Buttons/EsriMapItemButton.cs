/*
 * Represents one portal item as a ribbon button that runs -ESRI_AddData with the item's URL when
 * clicked. The constructor stores the item and calls Initialize. Initialize starts loading the
 * thumbnail in the background, copies id, title and snippet from the item, and subscribes to
 * document-change and network-status events. Both events call UpdateButtonState, which enables the
 * button only while the network is connected and a map is active.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Map;
using ArcGISForCad.Portal;
using Autodesk.Windows;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class EsriMapItemButton : RibbonButton
    {
        private AfcPortalItem _item;

        public EsriMapItemButton(AfcPortalItem item)
        {            
            // A null item leaves the button bare, with no text, command or event subscriptions.
            if (item == null)
            {                
                return;
            }

            _item = item;
            Initialize();
        }

        internal void Initialize()
        {           
            // The task is not awaited, so the properties below are set while the image is still
            // loading. SetImage raises its own change notifications once the bitmap arrives.
            Task.Run(SetImage);
            Id = _item?.ItemId;
            Name = _item?.Title;
            Description = _item?.Snippet;
            Text = _item?.Title;
            IsToolTipEnabled = false;
            IsEnabled = true;
            ShowImage = true;
            ShowText = true;
            Size = RibbonItemSize.Standard;
            Orientation = System.Windows.Controls.Orientation.Horizontal;
            // The item URL is placed in the command string after the command name, separated by a
            // space.
            CommandHandler = new AfaRibbonButtonCommandHandler($"-ESRI_AddData {_item?.Url}",true);
            // Subscribing here means any document switch or network change re-evaluates the
            // enabled state.
            AfcSession.CurrentSession.OnDocumentChanged += Session_OnDocumentChanged;                            
            ArcGISForAutoCAD.Common.Active.Session.NetworkMonitor.StatusChanged += Session_NetworkStatusChanged;
        }

        private async Task SetImage()
        {
            // The same refreshed bitmap is used for both the small and the large image.
            var bitmap = await _item.RefreshImageAsync(66, 100);            
            var imageSource = bitmap;
            var imageSource1 = (System.Windows.Media.ImageSource)bitmap;
            Image = imageSource1;
            LargeImage = imageSource;
            NotifyPropertyChanged("Image");
            NotifyPropertyChanged("LargeImage");
        }
               
        protected void Session_NetworkStatusChanged(object sender, NetworkStatusArgs e)
        {
            UpdateButtonState(ArcGISForAutoCAD.Common.Active.Map);
        }

        protected virtual void Session_OnDocumentChanged(object sender, AfcSession.DocumentChangedArgs e)
        {
            UpdateButtonState(ArcGISForAutoCAD.Common.Active.Map);
        }

        protected void UpdateButtonState(AfcMap map)
        {
            // Needs both a connection and a non-null map. For example, when the network drops,
            // this sets IsEnabled to false even if a map is open.
            IsEnabled = NetworkMonitor.IsConnected() && map != null;
            NotifyPropertyChanged("IsEnabled");
        }
    }
}
