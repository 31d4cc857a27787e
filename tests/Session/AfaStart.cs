using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ArcGISForCad.App;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Locators;
using ArcGISForCad.Portal;
using ArcGISForCad.Services;
using ArcGISForCad.Templates;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using CadConsole;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Tests.Session
{
    /// <summary>
    /// The console program's host with the plug-ins loaded, where plug-in 1 stops at its licence check as in every start;
    /// then plug-in 1 starts behind the check: its session gets the state that AfcSession's and AfaSession's constructors
    /// leave after the check (without calling them) and the rest of AfaApplication.Initialize runs. Left out, as they need
    /// WPF: PortalManager.Initialize (it names a WPF message box and dispatcher), the splash screen.
    /// </summary>
    internal static class AfaStart
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private static readonly Lazy<Host> Started = new(Start);

        /// <summary>A new drawing of the host, made the active one.</summary>
        public static Database NewDrawing() => Started.Value.NewDrawing().Database;

        /// <summary>Runs a command with the answers to its prompts, or a LISP call "(name ...)", on the host's drawing; gives what was printed.</summary>
        public static string Run(string line, params string[] answers)
        {
            var console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try { Started.Value.Execute(line, answers); }
            finally { Console.SetOut(console); }
            return printed.ToString();
        }

        private static Host Start()
        {
            var host = new Host();
            host.LoadPlugins(AppContext.BaseDirectory);
            var afa = Assembly.Load("ArcGISForAutoCADA");
            Type type(string name) => afa.GetType("ArcGISForAutoCAD." + name, true);
            object call(string typeName, string method, params object[] args) => type(typeName).GetMethod(method, Any).Invoke(null, args);
            T handler<T>(string typeName, string method) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), type(typeName).GetMethod(method, Any));

            // AfcSession's constructor after the licence check, its settings from a folder of the test's own.
            var session = (AfcSession)RuntimeHelpers.GetUninitializedObject(type("App.AfaSession"));
            GC.SuppressFinalize(session);
            var services = (ICoreServices)type("Services.AfaCoreServices").GetProperty("Instance").GetValue(null);
            session.MapLayerService = services.MapLayerService;
            session.FeatureLayerService = services.FeatureLayerService;
            session.LocatorService = services.LocatorService;
            session.SessionService = services.SessionService;
            session.CredentialService = services.CredentialService;
            session.DisplayTheme = ApplicationDisplayThemeEnum.Light;
            session.FeatureLayerPropertyTemplateCollection = new AfcFeatureLayerPropertyTemplateCollection();
            typeof(AfcSession).GetProperty(nameof(AfcSession.CurrentSession)).SetValue(null, session);
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            try { typeof(AfcSession).GetField("<AppSettings>k__BackingField", Any).SetValue(session, ApplicationSettings.LoadSettings()); }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                Directory.Delete(folder, true);
            }
            session.NetworkMonitor.StartMonitor();
            typeof(AfcSession).GetProperty(nameof(AfcSession.PortalManager), Any).SetValue(null, new PortalManager());
            typeof(AfcSession).GetProperty(nameof(AfcSession.LocatorManager), Any).SetValue(null, new LocatorManager());
            AfcSession.LocatorManager.Initialize();
            typeof(AfcSession).GetProperty(nameof(AfcSession.TemplatesManager), Any).SetValue(null, new TemplateManager());
            AfcSession.TemplatesManager.Initialize();
            _ = Task.Run(JsonCoordinateSystemRepository.Initialize);

            // AfaSession's constructor. UpdateDisplayTheme sets the theme from COLORTHEME, then its copy to the WPF theme service throws;
            // of ConfigureModel only the default fields (the method as a whole loads types that hold WPF values).
            try { call("App.AfaSession", "UpdateDisplayTheme"); }
            catch (TargetInvocationException e) when (e.InnerException is TypeInitializationException) { }
            AfcFeatureLayer.DefaultFields = (IEnumerable<AfcFieldDto>)type("App.AfaSession").GetField("ReportingFields", Any).GetValue(null);
            AfcWebFeatureLayer.DefaultEditFields = (IEnumerable<AfcFieldDto>)type("App.AfaSession").GetField("WebFeatureServiceReportingFields", Any).GetValue(null);
            session.HelpPath = (string)call("App.AfaSession", "BuildHelpPath");
            session.WebHelpUrl = (string)call("App.AfaSession", "BuildWebHelpURL");
            Application.SystemVariableChanged += handler<SystemVariableChangedEventHandler>("App.AfaSession", "ApplicationOnSystemVariableChanged");
            session.ApplicationWindowHandle = Application.MainWindow.Handle;

            // The rest of AfaApplication.Initialize.
            type("AfaApplication").GetField("CurrentSession").SetValue(null, session);
            Application.DocumentManager.DocumentActivated += handler<DocumentCollectionEventHandler>("AfaApplication", "DocumentManager_DocumentActivated");
            call("Features.FeatureEntityContextMenu", "Attach");
            call("Ribbon.RibbonHelper", "OnRibbonFound", handler<Action<RibbonControl>>("Ribbon.AfaRibbon", "SetupRibbon"));
            session.SetCulture(new CultureInfo(SystemObjects.DynamicLinker.ProductLcid));
            return host;
        }
    }
}
