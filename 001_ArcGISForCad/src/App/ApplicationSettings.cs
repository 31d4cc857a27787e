using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ArcGISForCad.Locators;
using ArcGISForCad.Portal;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Templates;
using Newtonsoft.Json;
using Strings = ArcGISForCad.Resources.Localization.Strings;

namespace ArcGISForCad.App
{
    /// <summary>
    /// Model for persisting internal application settings.
    /// </summary>
    public sealed class ApplicationSettings
    {
        const string DefaultPackage = "PackageContents.xml";
        const string DemandLoadPackage = "PackageContents_Demand.xml";
        const string ContentsPath = "\\Contents";

        /// <summary>
        /// ApplicationPresets for easyload
        /// </summary>
        const string PackageContentsOptionsFolderName = "PackageContentsOptions";

        const string ResourcesFolderName = "Resources";
        const string TemplatesFolderName = "Templates";

        /// <summary>
        /// Last used portal name
        /// </summary>
        public string LastUsedPortalName { get; set; }

        /// <summary>
        /// Last used locator name
        /// </summary>
        public string LastUsedLocatorName { get; set; }

        /// <summary>
        /// Hashset of Favorite projections that are used for quick access in the display projections.
        /// </summary>
        public HashSet<int> FavoriteWkid { get; set; } = new HashSet<int>();

        /// <summary>
        /// List of user portal objects
        /// </summary>
        public List<AfcPortalDto> PortalDtoList { get; set; } = new List<AfcPortalDto>();

        /// <summary>
        /// Whether to automatically convert vertical units on projects or not
        /// </summary>
        public bool ConvertVerticalUnits { get; set; } = true;

        /// <summary>
        /// List of locator objects
        /// </summary>
        public List<AfcLocatorDto> LocatorDtoList { get; set; } = new List<AfcLocatorDto>();

        /// <summary>
        /// List of app specific document templates
        /// </summary>
        public List<string> TemplatePaths { get; set; } = new List<string>();

        /// <summary>
        /// Gets the current display language
        /// </summary>
        public Language Language { get; set; }

        /// <summary>
        /// Disable the splash screen on start up
        /// </summary>
        public bool DisableSplashScreenOnStartUp { get; set; } = false;

        /// <summary>
        /// Densify curves prior to adding to the map
        /// </summary>
        public bool DensifyCurves { get; set; } = false;

        /// <summary>
        /// Loads & deserializes current settings from json in %AppData%
        /// </summary>
        /// <returns></returns>
        public static ApplicationSettings LoadSettings()
        {
            try
            {
                var applicationSettingsFile = GetSettingsFile();

                // A missing file or one that fails to parse yields the defaults, and loading never
                // throws. A file containing the JSON literal null deserializes to null.
                return File.Exists(applicationSettingsFile)
                    ? JsonConvert.DeserializeObject<ApplicationSettings>(File.ReadAllText(applicationSettingsFile))
                    : new ApplicationSettings();
            }
            catch (Exception)
            {
                return new ApplicationSettings();
            }
            finally
            {
                // This runs in the finally block, so DefaultWkt is loaded whichever branch
                // returned. It needs AfcSession.CurrentSession to be set already.
                LoadDefaultWkt();
            }
        }

        /// <summary>
        /// Serializes current settings -> %AppData%
        /// </summary>
        /// <returns></returns>
        public static void SaveSettings(ApplicationSettings applicationSettings)
        {
            if (applicationSettings == null)
            {
                return;
            }

            var filepath = GetSettingsFile();
            var json = JsonConvert.SerializeObject(applicationSettings);
            File.WriteAllText(filepath, json);

            // The .prj file is only written when DefaultWkt is non-empty. Clearing the value does
            // not delete an existing file; that is done by RemoveDefaultWkt.
            if (String.IsNullOrEmpty(AfcSession.CurrentSession.DefaultWkt))
            {
                return;
            }

            File.WriteAllText(GetDefaultPrjPath(), AfcSession.CurrentSession.DefaultWkt);
        }

        /// <summary>
        /// Gets the default templates path.
        /// </summary>
        /// <value>
        /// The default templates path.
        /// </value>
        public static string DefaultTemplatesPath => Path.Combine(FullContentsPath, ResourcesFolderName, TemplatesFolderName);

        /// <summary>
        /// Gets the full contents path from Location property of executing assembly.
        /// </summary>
        /// <value>
        /// The full contents path.
        /// </value>
        private static string FullContentsPath
        {
            get
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Removes the module file name from the assembly location, then goes up two
                // directory levels. For example, ...\Contents\Win64\x.dll becomes ...\Contents.
                return Directory.GetParent(assembly.Location.Replace(assembly.ManifestModule.Name, string.Empty)).Parent.FullName;
            }
        }

        /// <summary>
        /// Overwrites the root package contents file with the auto-load or demand-load variant.
        /// Returns success plus message parts; on success the message array is null.
        /// </summary>
        internal static Tuple<bool, string[]> ChangePackageContents(bool autoLoad)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string codeBase = assembly.Location.Replace(assembly.ManifestModule.Name, string.Empty);
                // Removing "\Contents" from the assembly folder gives the bundle root that holds
                // the active package file.
                string contentsPath = codeBase.Replace(ContentsPath, string.Empty);

                string resFolder = Path.Combine(codeBase, ResourcesFolderName, PackageContentsOptionsFolderName);
                string defaultPkg = Path.Combine(contentsPath, DefaultPackage);
                string demandLoadPkg = Path.Combine(resFolder, DemandLoadPackage);
                string iFoxViewerPkg = Path.Combine(resFolder, DefaultPackage);

                // The active package file must already exist; it is only replaced, never created.
                if (!File.Exists(defaultPkg))
                {
                    return new Tuple<bool, string[]>(false, new[] { Strings.Commands_AutoLoad_PackageNotFound });
                }

                if (autoLoad && File.Exists(iFoxViewerPkg))
                {
                    File.Copy(iFoxViewerPkg, defaultPkg, true);
                }
                else if (!autoLoad && File.Exists(demandLoadPkg))
                {
                    File.Copy(demandLoadPkg, defaultPkg, true);
                }
                else
                {
                    return new Tuple<bool, string[]>(false, new[] { Strings.Commands_AutoLoad_PackageResourcesNotFound });
                }

                return new Tuple<bool, string[]>(true, null);
            }
            catch (UnauthorizedAccessException e1)
            {
                // Writing under the install folder can require elevation, so the message asks the
                // user to restart as administrator.
                return new Tuple<bool, string[]>(false, new[] { e1.Message, "\n", Strings.Commands_AutoLoad_PleaseRestartInAdmin });
            }
            catch (Exception e)
            {
                return new Tuple<bool, string[]>(false, new[] { Strings.Commands_AutoLoad_GenericError, "\n", e.InnerException?.Message ?? e.Message });
            }
        }

        internal static string GetDefaultPrjPath()
        {
            return Path.Combine(GetSettingsFolder(), "Default.PRJ");
        }

        static string GetSettingsFile()
        {
            return Path.Combine(GetSettingsFolder(), "ApplicationSettings.json");
        }

        /// <summary>
        /// Creates the settings folder on demand, so callers can write to the returned path
        /// straight away.
        /// </summary>
        static string GetSettingsFolder()
        {
            var appFolder = AfcEnvironment.ApplicationSettingsFolderPath;

            if (!Directory.Exists(appFolder))
            {
                Directory.CreateDirectory(appFolder);
            }

            return appFolder;
        }

        static void LoadDefaultWkt()
        {
            var prjPath = GetDefaultPrjPath();

            AfcSession.CurrentSession.DefaultWkt = File.Exists(prjPath) ? File.ReadAllText(prjPath) : "";
        }
    }
}
