/*
 * Acts as the application-wide session. Its constructor starts the ArcGIS Runtime, checks the
 * license, copies the service implementations from an ICoreServices bundle, and registers itself
 * as the static CurrentSession. It then loads persisted settings and initializes the portal,
 * locator and template managers. Any exception in the constructor body is rethrown as an
 * AfcInitializationException. At run time the session holds the current document and raises
 * OnDocumentChanged when it changes, and it reports network availability through a lazily created
 * monitor. Settings go back to disk through SaveSettings, which Terminate and the finalizer both
 * reach.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Document;
using ArcGISForCad.Common;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Locators;
using ArcGISForCad.Portal;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Services;
using ArcGISForCad.Templates;
using Esri.ArcGISRuntime;
using Strings = ArcGISForCad.Resources.Localization.Strings;

namespace ArcGISForCad.App
{
    public abstract class AfcSession
    {
        /// <summary>
        /// Provides data about a change to the current document
        /// </summary>
        public class DocumentChangedArgs : EventArgs
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="value">Reference to the new document associated with this session.</param>
            public DocumentChangedArgs(AfcDocument value)
            {
                NewDocument = value;
            }

            /// <summary>
            /// Reference to the new document associated with this session.
            /// </summary>
            public AfcDocument NewDocument { get; }
        }

        /// <summary>
        /// Fires when the current document context changes
        /// </summary>
        public event EventHandler<DocumentChangedArgs> OnDocumentChanged;

        #region Private Members
        /// <summary>
        /// Backing field for CurrentDocument; it is only written through that setter, so every
        /// change passes the duplicate check and the event.
        /// </summary>
        AfcDocument _currentDocument;
        /// <summary>
        /// Created on first read of the NetworkMonitor property, not in the constructor.
        /// </summary>
        NetworkMonitor _networkMonitor;
        #endregion Private Members

        #region Public Properties
        public AfcFeatureLayerPropertyTemplateCollection FeatureLayerPropertyTemplateCollection { get; set; } = new AfcFeatureLayerPropertyTemplateCollection();
        #endregion Public Properties

        #region Public Fields
        /// <summary>
        /// Host window handle read by SetWindowHost; while it stays IntPtr.Zero, dialogs are made
        /// topmost instead of owned.
        /// </summary>
        public IntPtr ApplicationWindowHandle;
        #endregion Public Fields

        #region Protected Constructor
        protected AfcSession(ICoreServices coreServices)
        {
            try
            {
                ArcGISRuntimeEnvironment.Initialize();

#pragma warning disable CA1416
                // Runtime initialization must come first; a license status other than Valid aborts
                // the session.
                if (ArcGISRuntimeEnvironment.SetLicense("RUNTIME_LICENSE_KEY_PLACEHOLDER").LicenseStatus != LicenseStatus.Valid)
#pragma warning restore CA1416
                {
                    throw new AfcInitializationException(Strings.AfaSession_RuntimeKeyFailed);
                }

                MapLayerService = coreServices.MapLayerService;
                FeatureLayerService = coreServices.FeatureLayerService;
                LocatorService = coreServices.LocatorService;
                SessionService = coreServices.SessionService;
                CredentialService = coreServices.CredentialService;

                // These checks run after the assignments above, so a failing bundle still leaves
                // the properties set before the catch rethrows.
                if (MapLayerService == null || coreServices.FeatureLayerService == null || coreServices.LocatorService == null || coreServices.SessionService == null)
                {
                    throw new ArgumentNullException("Core services cannot be null.");
                }

                DisplayTheme = ApplicationDisplayThemeEnum.Light;
                // Must precede LoadSettings: ApplicationSettings.LoadSettings ends by calling
                // LoadDefaultWkt, which writes DefaultWkt through AfcSession.CurrentSession.
                CurrentSession = this;

                AppSettings = ApplicationSettings.LoadSettings();

                // Reading the NetworkMonitor property here creates the monitor and hooks its
                // StatusChanged handler before it starts.
                NetworkMonitor.StartMonitor();

                // The managers are static, so constructing a second session replaces the first
                // session's managers.
                PortalManager = new();
                PortalManager.Initialize();

                LocatorManager = new();
                LocatorManager.Initialize();

                TemplatesManager = new();
                TemplatesManager.Initialize();

                // Fire-and-forget: the constructor does not wait for this, and an exception on
                // that task is not caught by the catch below.
                _ = System.Threading.Tasks.Task.Run(JsonCoordinateSystemRepository.Initialize);
            }
            catch (Exception e)
            {
                throw new AfcInitializationException(string.Format(Strings.AfaSession_FailedToInitialize, e.Message), e.InnerException);
            }
        }
        #endregion Protected Constructor

        #region Internal Properties
        internal CultureInfo CurrentCulture { get; set; }
        #endregion Internal Properties

        #region Public Methods
        /// <summary>
        /// Strings.Culture switches the culture used for localized resource lookups from then on.
        /// </summary>
        public void SetCulture(CultureInfo culture)
        {
            Strings.Culture = culture;
            CurrentCulture = culture;
        }
        #endregion Public Methods

        #region Public Properties
        /// <summary>
        /// Singleton for current application session
        /// </summary>
        public static AfcSession CurrentSession { get; private set; }

        public AfcDocument CurrentDocument
        {
            get => _currentDocument;
            set
            {
                // Assigning the same document again raises no event; assigning null is allowed and
                // raises the event with a null NewDocument.
                if (_currentDocument == value)
                {
                    return;
                }
                _currentDocument = value;

                OnDocumentChanged?.Invoke(this, new DocumentChangedArgs(_currentDocument));
            }
        }

        public ApplicationSettings AppSettings { get; }

        internal static PortalManager PortalManager { get; private set; }

        internal static LocatorManager LocatorManager { get; private set; }
        internal static TemplateManager TemplatesManager { get; private set; }

        public string DefaultWkt { get; set; }

        public ApplicationDisplayThemeEnum DisplayTheme { get; set; }

        public string HelpPath { get; set; }

        public string WebHelpUrl { get; set; }

        /// <summary>
        /// Determines whether the application has network availability or not
        /// </summary>
        public bool NetworkAvailable => NetworkStatus.Connected == NetworkMonitor.Status;
        #endregion Public Properties

        #region Internal Properties
        internal IFeatureLayerService FeatureLayerService { get; set; }

        internal ILocatorService LocatorService { get; set; }

        internal IMapLayerService MapLayerService { get; set; }

        internal ISessionService SessionService { get; set; }

        internal ICredentialService CredentialService { get; set; }

        internal NetworkMonitor NetworkMonitor
        {
            get
            {
                if (null != _networkMonitor)
                {
                    return _networkMonitor;
                }

                _networkMonitor = new NetworkMonitor(false);
                _networkMonitor.StatusChanged += NetworkMonitorPropertyChanged;

                return _networkMonitor;
            }
        }
        #endregion Internal Properties

        #region Destructor
        ~AfcSession()
        {
            Terminate();
        }
        #endregion Destructor

        #region Public Methods
        /// <summary>
        /// Clearing DefaultWkt matters because SaveSettings only writes the PRJ file when
        /// DefaultWkt is non-empty, so the file isn't recreated. If Delete throws, false is
        /// returned and DefaultWkt keeps its value.
        /// </summary>
        public bool RemoveDefaultWkt()
        {
            var prjPath = ApplicationSettings.GetDefaultPrjPath();
            try
            {
                if (System.IO.File.Exists(prjPath))
                {
                    System.IO.File.Delete(prjPath);
                }

                DefaultWkt = "";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each manager first copies its state into AppSettings, then the whole object is
        /// serialized. Any exception from these steps is swallowed, so a failed save is silent.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                PortalManager?.UpdateAppSettings();
                LocatorManager?.UpdateAppSettings();
                TemplatesManager?.UpdateAppSettings();

                ApplicationSettings.SaveSettings(AppSettings);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This changes only the in-memory setting; it reaches disk on the next SaveSettings.
        /// </summary>
        public void EnableVerticalUnitsConversion()
        {
            AppSettings.ConvertVerticalUnits = true;
        }

        public void DisableVerticalUnitsConversion()
        {
            AppSettings.ConvertVerticalUnits = false;
        }

        /// <summary>
        /// With a host handle, the WPF window gets that native window as its owner through
        /// WindowInteropHelper. Without one, Topmost keeps it above other windows.
        /// </summary>
        public void SetWindowHost(Window window)
        {
            var appHandle = ApplicationWindowHandle;
            if (appHandle == IntPtr.Zero)
            {
                window.Topmost = true;
                return;
            }

            var wih = new WindowInteropHelper(window);
            wih.Owner = appHandle;
        }

        public void Terminate()
        {
            SaveSettings();
        }
        #endregion Public Methods

        #region Private Methods
        private void NetworkMonitorPropertyChanged(object sender, NetworkStatusArgs e)
        {
        }
        #endregion Private Methods
    }
}
