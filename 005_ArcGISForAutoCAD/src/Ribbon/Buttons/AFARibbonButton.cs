/*
 * Abstract base for ribbon buttons. The constructor runs Initialize, which copies the abstract
 * per-button properties onto the RibbonButton, loads icons that match COLORTHEME, and hooks
 * AutoCAD's SystemVariableChanged so the icons follow theme switches. Buttons whose DynamicState
 * is true also listen for active-document changes and network status changes. WatchMap keeps
 * _currentMap pointing at the current document's map, and every document, network, map-property
 * and layer event ends in UpdateButtonState. That method is empty here; subclasses override it to
 * enable, disable or restyle themselves.
 */
using Autodesk.Windows;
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
    internal abstract class AfaRibbonButton : RibbonButton
    {
        /// <summary>
        /// The map whose PropertyChanged, OnLayerAdded and OnLayerRemoved events are attached. It
        /// is assigned only in WatchMap and stays null for buttons whose DynamicState is false.
        /// </summary>
        private AfcMap _currentMap;
        protected virtual string ButtonHelpPath { get; } = ArcGISForAutoCADCommonActive.Session.HelpPath;
        protected abstract AfaRibbonButtonCommandHandler ButtonCommandHandler { get; }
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
        /// <summary>
        /// Holds the COLORTHEME value the icons were last loaded for. Initialize replaces the
        /// starting value with the real one before any image loads, and UpdateImage compares
        /// against it to skip needless reloads.
        /// </summary>
        private int _currentColorThemeIndex = 99;

        /// <summary>
        /// Initialize reads the abstract properties inside the base constructor, so overrides must
        /// get their values from property initializers or expression bodies. C# runs a derived
        /// class's initializers before the base constructor, but a derived constructor body would
        /// run too late.
        /// </summary>
        protected AfaRibbonButton()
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
        /// The theme index must be read before SetImage and SetLargeImage run, because both pick
        /// the Light or Dark folder from it. The help Uri is built only when the session has a help
        /// path, because new Uri(null) throws.
        /// </summary>
        protected void Initialize()
        {
            Id = ButtonId;
            Name = ButtonName;
            Text = ButtonText;
            IsEnabled = true;
            ShowImage = true;
            if (ArcGISForAutoCADCommonActive.Session.HelpPath != null)
            {
                HelpSource = new Uri(ArcGISForAutoCADCommonActive.Session.HelpPath);
            }
            Size = ButtonSize;
            ShowText = ShowTextUnderButton;
            Orientation = ButtonOrientation;
            CommandHandler = ButtonCommandHandler;
            KeyTip = ButtonKeyTip;
            ToolTip = CreateToolTip(ButtonTooltipTitle, ButtonTooltipDescription, ButtonHelpPath != null ? new Uri(ButtonHelpPath) : null);
            _currentColorThemeIndex =
                Convert.ToInt32(ApplicationServicesApplication.GetSystemVariable("COLORTHEME"));

            SetImage(ImagePathSmall);
            SetLargeImage(ImagePathLarge);

            ApplicationServicesApplication.SystemVariableChanged +=
                        new SystemVariableChangedEventHandler(ApplicationOnSystemVariableChanged);

            // Static buttons stop here. Without document, network or map subscriptions, this class
            // never calls UpdateButtonState for them.
            if (!DynamicState)
                return;

            AfcSession.CurrentSession.OnDocumentChanged += Session_OnDocumentChanged;
            ArcGISForAutoCADCommonActive.Session.NetworkMonitor.StatusChanged += Session_NetworkStatusChanged;

            WatchMap(ArcGISForAutoCADCommonActive.Map);
        }

        protected virtual void Map_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            UpdateButtonState(_currentMap);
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
            // For example, if the stored theme is 0 and the variable is still 0, nothing reloads.
            // If it changes to 1, 1 is stored and both icons reload from the Light folder.
            if (_currentColorThemeIndex == currentThemeIndex)
                return;

            _currentColorThemeIndex = currentThemeIndex;
            SetImage(ImagePathSmall);
            SetLargeImage(ImagePathLarge);
        }

        private void Session_NetworkStatusChanged(object sender, CommonNetworkStatusArgs e)
        {
            UpdateButtonState(_currentMap);
        }

        /// <summary>
        /// When the new document or its map is null, WatchMap returns early and the button keeps
        /// listening to the previous map.
        /// </summary>
        protected virtual void Session_OnDocumentChanged(object sender, AfcSessionDocumentChangedArgs e)
        {
            WatchMap(e.NewDocument?.Map);
        }

        /// <summary>
        /// Prefixes the name with a theme folder. With COLORTHEME 1, "CoordinateSystemSet16.png"
        /// becomes "Light/CoordinateSystemSet16.png"; any other value gives
        /// "Dark/CoordinateSystemSet16.png". NotifyPropertyChanged tells the ribbon to show the new
        /// bitmap.
        /// </summary>
        protected void SetImage(string imageName)
        {
            string modifiedImageName;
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

        /// <summary>
        /// A null map leaves the current subscriptions in place, and passing the map already
        /// watched does nothing, so repeated document events never attach the handlers twice.
        /// </summary>
        private void WatchMap(AfcMap map)
        {
            if (map == null)
                return;

            if (_currentMap == map)
                return;

            // Detaching the previous map first stops its events from updating this button once the
            // document has switched.
            if (_currentMap != null)
            {
                _currentMap.PropertyChanged -= Map_PropertyChanged;
                _currentMap.OnLayerAdded -= Map_OnLayerAdded;
                _currentMap.OnLayerRemoved -= Map_OnLayerRemoved;
            }

            _currentMap = map;
            _currentMap.PropertyChanged += Map_PropertyChanged;
            map.OnLayerAdded += Map_OnLayerAdded;
            map.OnLayerRemoved += Map_OnLayerRemoved;

            // Refreshes state at once, because switching maps raises no map event of its own.
            UpdateButtonState(map);
        }
    }
}
