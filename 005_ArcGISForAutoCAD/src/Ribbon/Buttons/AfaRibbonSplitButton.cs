/*
 * Abstract base for ribbon split buttons, parallel to the single-button base. Initialize copies
 * the abstract properties onto the RibbonSplitButton, turns splitting on, loads COLORTHEME-matched
 * icons, and listens for theme changes. It then calls AddButtons so subclasses can fill Items with
 * AfaRibbonButton children through AddButton. When DynamicState is true it also follows document
 * switches and network status, and WatchMap routes the current map's property and layer events to
 * UpdateButtonState, an empty hook. The split button itself is given no command handler.
 */
using Autodesk.Windows;
using ArcGISForAutoCAD.Ribbon.Buttons;
using System;
using System.Windows.Controls;
using AfcLayer = ArcGISForCad.Layers.AfcLayer;
using AfcMap = ArcGISForCad.Map.AfcMap;
using ApplicationServicesApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using CommonAggregateRoot = ArcGISForCad.Common.AggregateRoot;
using CommonNetworkStatusArgs = ArcGISForCad.Common.NetworkStatusArgs;
using ItemAddedArgs = ArcGISForCad.Common.ItemAddedArgs<ArcGISForCad.Layers.AfcLayer>;
using ItemRemovedArgs = ArcGISForCad.Common.ItemRemovedArgs<ArcGISForCad.Layers.AfcLayer>;
using SystemVariableChangedEventHandler = Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventHandler;
using SystemVariableChangedEventArgs = Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs;
using AfcSessionDocumentChangedArgs = ArcGISForCad.App.AfcSession.DocumentChangedArgs;
using AfcSession = ArcGISForCad.App.AfcSession;
using ArcGISForAutoCADCommonActive = ArcGISForAutoCAD.Common.Active;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal abstract class AfaRibbonSplitButton : RibbonSplitButton
    {
        /// <summary>
        /// The map whose property and layer events are attached. It is changed only by WatchMap and
        /// stays null when DynamicState is false.
        /// </summary>
        private AfcMap _currentMap;

        protected virtual string ButtonHelpPath { get; } = ArcGISForAutoCADCommonActive.Session.HelpPath;
        protected abstract string ButtonId { get; }
        protected abstract string ButtonKeyTip { get; }
        protected abstract string ButtonName { get; }
        protected abstract Orientation ButtonOrientation { get; }
        protected abstract RibbonItemSize ButtonSize { get; }
        protected abstract string ButtonText { get; }
        protected abstract string ButtonTooltipDescription { get; }
        protected abstract string ButtonTooltipTitle { get; }
        protected abstract bool DynamicState { get; }
        protected abstract string ImagePathLarge { get; }
        protected abstract string ImagePathSmall { get; }
        protected abstract bool ShowTextUnderButton { get; }
        protected abstract bool SynchWithCurrent { get; }
        /// <summary>
        /// Holds the COLORTHEME value the icons were loaded for. Initialize overwrites the starting
        /// value before the first image loads.
        /// </summary>
        private int _currentColorThemeIndex = 99;

        /// <summary>
        /// Initialize, and with it any AddButtons override, runs inside this base constructor.
        /// Overrides can therefore rely on derived property initializers but not on anything a
        /// derived constructor body sets.
        /// </summary>
        protected AfaRibbonSplitButton()
        {
            Initialize();
        }
        protected static RibbonToolTip CreateToolTip(string title, string textDescription, Uri helpPath)
        {
            var toolTip = new RibbonToolTip();
            toolTip.Title = title;
            toolTip.Content = textDescription;
            toolTip.HelpSource = helpPath;
            return toolTip;
        }

        /// <summary>
        /// Child buttons are created by the caller. Each child runs its own Initialize and
        /// subscriptions in its constructor, independently of this split button.
        /// </summary>
        protected void AddButton(AfaRibbonButton button)
        {
            Items.Add(button);
        }

        protected virtual void AddButtons()
        {
            // overrideable
        }

        /// <summary>
        /// Unlike the single-button base, this sets IsSplit and IsSynchronizedWithCurrentItem and
        /// assigns no CommandHandler. The theme index is read before the images because SetImage
        /// and SetLargeImage choose their folder from it.
        /// </summary>
        protected void Initialize()
        {
            Id = ButtonId;
            Name = ButtonName;
            Text = ButtonText;
            IsEnabled = true;
            ShowImage = true;
            IsSplit = true;
            KeyTip = ButtonKeyTip;

            if (ArcGISForAutoCADCommonActive.Session.HelpPath != null)
            {
                HelpSource = new Uri(ArcGISForAutoCADCommonActive.Session.HelpPath);
            }
            IsSynchronizedWithCurrentItem = SynchWithCurrent;
            Size = ButtonSize;
            ShowText = ShowTextUnderButton;
            Orientation = ButtonOrientation;
            // When ButtonHelpPath is null, the tooltip is still created, with a null HelpSource.
            ToolTip = CreateToolTip(ButtonTooltipTitle, ButtonTooltipDescription, ButtonHelpPath != null ? new Uri(ButtonHelpPath) : null);
            _currentColorThemeIndex =
                Convert.ToInt32(ApplicationServicesApplication.GetSystemVariable("COLORTHEME"));

            SetImage(ImagePathSmall);
            SetLargeImage(ImagePathLarge);

            ApplicationServicesApplication.SystemVariableChanged +=
                        new SystemVariableChangedEventHandler(ApplicationOnSystemVariableChanged);
            // Children are added for static and dynamic split buttons alike, after the icons are
            // set and before any session subscriptions.
            AddButtons();

            if (!DynamicState)
                return;

            AfcSession.CurrentSession.OnDocumentChanged += Session_OnDocumentChanged;
            // The network monitor is taken from AfcSession.CurrentSession here, while the help
            // path comes from Active.Session.
            AfcSession.CurrentSession.NetworkMonitor.StatusChanged += Session_OnNetworkChanged;

            // If the active map is not null, attaching to it also makes the first
            // UpdateButtonState call.
            WatchMap(ArcGISForAutoCADCommonActive.Map);
        }

        private void ApplicationOnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            if (e.Name != "COLORTHEME")
                return;
            UpdateImage();
        }

        private void UpdateImage()
        {
            var currentThemeIndex = Convert.ToInt32(ApplicationServicesApplication.GetSystemVariable("COLORTHEME"));
            // Reloads only on a real change. A theme moving from 0 to 1 stores 1 and reloads both
            // icons from the Light folder; a repeated 0 does nothing.
            if (_currentColorThemeIndex == currentThemeIndex)
                return;

            _currentColorThemeIndex = currentThemeIndex;
            SetImage(ImagePathSmall);
            SetLargeImage(ImagePathLarge);
        }

        private void Session_OnNetworkChanged(object sender, CommonNetworkStatusArgs e)
        {
            UpdateButtonState(_currentMap);
        }

        protected virtual void Map_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            UpdateButtonState(_currentMap);
        }

        protected virtual void Session_OnDocumentChanged(object sender, AfcSessionDocumentChangedArgs e)
        {
            // Both the event args and the new document may be null. Either case passes null to
            // WatchMap, which keeps the previous map.
            WatchMap(e?.NewDocument?.Map);
        }

        protected void SetImage(string imageName)
        {
            string modifiedImageName;
            // Only theme index 1 selects the Light folder; every other value, including the
            // starting one, selects Dark.
            if (_currentColorThemeIndex == 1)
                modifiedImageName = "Light/" + imageName;
            else
                modifiedImageName = "Dark/" + imageName;

            Image = RibbonHelper.LoadBitmapImage(modifiedImageName);
            NotifyPropertyChanged("Image");
        }

        protected void SetLargeImage(string imageName)
        {
            string modifiedImageName;
            if (_currentColorThemeIndex == 1)
                modifiedImageName = "Light/" + imageName;
            else
                modifiedImageName = "Dark/" + imageName;
            LargeImage = RibbonHelper.LoadBitmapImage(modifiedImageName);
            NotifyPropertyChanged("LargeImage");
        }

        /// <summary>
        /// Hook for subclasses. Every map, layer, network and document event calls it with
        /// _currentMap, which may be null.
        /// </summary>
        protected virtual void UpdateButtonState(AfcMap map)
        {
            // can be overridden
        }

        private void Map_OnLayerAdded(object sender, ItemAddedArgs e)
        {
            UpdateButtonState(_currentMap);
        }

        private void Map_OnLayerRemoved(object sender, ItemRemovedArgs e)
        {
            UpdateButtonState(_currentMap);
        }

        private void WatchMap(AfcMap map)
        {
            // Checking for the same map first and null second gives the same result as the
            // single-button base: neither case changes any subscription.
            if (_currentMap == map)
                return;

            if (map == null)
                return;

            // Unsubscribing from the old map before switching prevents stale events and double
            // handlers.
            if (_currentMap != null)
            {
                _currentMap.PropertyChanged -= Map_PropertyChanged;
                _currentMap.OnLayerAdded -= Map_OnLayerAdded;
                _currentMap.OnLayerRemoved -= Map_OnLayerRemoved;
            }

            _currentMap = map;
            map.PropertyChanged += Map_PropertyChanged;
            map.OnLayerAdded += Map_OnLayerAdded;
            map.OnLayerRemoved += Map_OnLayerRemoved;

            // Updates state immediately, since switching maps raises no map event by itself.
            UpdateButtonState(map);
        }
    }
}
