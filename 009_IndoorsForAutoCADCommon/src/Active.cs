/*
 * Gives static access to the active AutoCAD document, its database, editor and drawing units. It
 * also keeps process-wide settings that other code reads: the UI language, help locations,
 * geometry tolerances and per-document validation results. Help links are chosen by first checking
 * for a usable network connection, then falling back to a localized local PDF, and finally to the
 * resources folder. CurrentLanguageName is only meaningful after SetCulture runs, since it is
 * derived from the culture that SetCulture stores. Most members read Document afresh on every
 * call, so their results follow whichever document is active at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using static Autodesk.AutoCAD.Runtime.SystemObjects;
using IndoorsForAutoCAD.Resources.Localization;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace IndoorsForAutoCAD.Common
{
    public static class Active
    {        
        /// <summary>
        /// Null when no document is active. InsUnits, InsUnitsString, AreUnitsUndefined and
        /// UnitScaleFactor dereference it without a check, so they need an open document.
        /// </summary>
        public static Database Database => Document?.Database;
        public static int InsUnits => (int) Database.Insunits;
        public static string InsUnitsString => Database.Insunits.ToString();
        public static bool AreUnitsUndefined => Database.Insunits == UnitsValue.Undefined; 
        /// <summary>
        /// Factor from feet to the drawing's insertion units, or 0.0 when units are undefined. For
        /// a drawing in inches this is 12, so 3 feet becomes 36 drawing units.
        /// </summary>
        public static double UnitScaleFactor => Database.Insunits == UnitsValue.Undefined ? 0.0 : UnitsConverter.GetConversionFactor(UnitsValue.Feet, Database.Insunits);
        public static Document Document => Application.DocumentManager.MdiActiveDocument;        
        public static Editor Editor => Document?.Editor;

        /// <summary>
        /// Languages with localized help and naming. Any other language falls back to en in
        /// GetCurrentLanguageName and to the unsuffixed URL in BuildWebHelpURL.
        /// </summary>
        private static List<string> IFASupportedLanguages = new List<string> { "de", "en", "es", "fr", "ja", "ru", "zh-CN" };

        public const string WebHelpUrl = "https://links.example/introduction-to-arcgis-indoors-for-autocad";
        public const string ConfigureHelpUrl = "https://links.example/IFA-configure-validation";
        private const string HelpFileName = @"arcgis_indoors_for_autocad.pdf";
        private const string ResourceUrlPath = @"https://links.example/arcgis-indoors-resources";

        internal static void ScreenUpdate()
        {
			Application.UpdateScreen();
			Editor?.UpdateScreen();
        }

        /// <summary>
        /// Turns the running assembly's CodeBase URI into a local folder and appends a resources
        /// subfolder with a trailing backslash. Callers can then append a file name directly, as
        /// the catch branch of BuildWebHelpURL does.
        /// </summary>
        public static string GetResourcesFolderPath()
        {
            return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath) + @"\resources\";
        }

        public static string HelpFilePath => null;

        /// <summary>
        /// Looks for the PDF beside the assembly in this order: a language subfolder, the assembly
        /// folder, then a Resources subfolder. Returns the first path that exists, or null if none
        /// does or any step throws. The language comes from the product LCID, not from
        /// CurrentCulture: zh-CN and pt-BR keep their full tag and other cultures use their
        /// two-letter code, so de-DE searches a de folder.
        /// </summary>
        public static string BuildHelpFilePath()
        {
            try
            {
                CultureInfo currentCulture = new CultureInfo(DynamicLinker.ProductLcid);
                string helpPath = Assembly.GetExecutingAssembly().Location;
                helpPath = Path.GetDirectoryName(helpPath);
                if (helpPath == null)
                    return null;

                string cultureTag = currentCulture.IetfLanguageTag;
                string language = cultureTag == "zh-CN" || cultureTag == "pt-BR" ? cultureTag : currentCulture.TwoLetterISOLanguageName;

                // Build path to the help file in localized help folder
                string path2 = Path.Combine(helpPath, language);
                path2 = Path.Combine(path2, HelpFileName);

                // If file exists, return the path to it.
                if (File.Exists(path2))
                    return path2;

                // Build path to the help file (EN version) in main assembly file
                string path4 = Path.Combine(helpPath, HelpFileName);

                if (File.Exists(path4))
                    return path4;

                string path3 = Path.Combine(helpPath, "Resources", HelpFileName);
                return File.Exists(path3) ? path3 : null;
            }
            catch
            {
                return null;
            }
        }        
        
        public static string ResourceFilePath()
        {
            return ResourceUrlPath;
        }

        /// <summary>
        /// When a network looks usable, appends -code for a supported non-English language: fr
        /// gives urlLink-fr, while en or an unsupported pt-BR returns urlLink unchanged. Offline,
        /// it returns BuildHelpFilePath's result, which may be null. If anything throws, it returns
        /// the resources-folder PDF path without checking that the file exists.
        /// </summary>
        public static string BuildWebHelpURL(string urlLink)
        {
            try
            {
                if (IsNetworkAvailable())
                {
                    CultureInfo currentCulture = new CultureInfo(DynamicLinker.ProductLcid);

                    string cultureTag = currentCulture.IetfLanguageTag;
                    string language = cultureTag == "zh-CN" || cultureTag == "pt-BR" ? cultureTag : currentCulture.TwoLetterISOLanguageName;

                    if (!IFASupportedLanguages.Contains(language) || language.Equals("en"))
                        language = "";
                    else
                        language = "-" + language;

                    return urlLink + language;
                }
                else
                {
                    return BuildHelpFilePath();
                }
            }
            catch
            {
                return GetResourcesFolderPath() + HelpFileName;
            }
        }
        
        /// <summary>
        /// Reports a network only if the OS says one is available and at least one interface that
        /// is up, not a tunnel and not loopback, has both sent and received IPv4 bytes.
        /// </summary>
        private static bool IsNetworkAvailable()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            foreach (NetworkInterface networkCard in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkCard.OperationalStatus == OperationalStatus.Up && 
                    networkCard.NetworkInterfaceType != NetworkInterfaceType.Tunnel && 
                    networkCard.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    var ipStatistics = networkCard.GetIPv4Statistics();

                    // Need to evaluate bytes sent/received to ensure real network connection.
                    if (ipStatistics.BytesReceived > 0 && ipStatistics.BytesSent > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Extension that returns the ObjectId of the dashed linetype, using its name for
        /// CurrentLanguageName and loading it from acad.lin if the drawing lacks it. Returns
        /// ObjectId.Null if the linetype is still absent or any step throws. The caller owns the
        /// transaction. A null or unlisted language name keeps DASHED.
        /// </summary>
        public static ObjectId GetDashedLineStyle(this Database database, Transaction transaction)
        {
            ObjectId objectId = ObjectId.Null;
            try
            {
                LinetypeTable linetypeTable = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
                string name = "DASHED";
                switch (CurrentLanguageName)
                {
                    case "fr": name = "INTERROMPU"; break;
                    case "de": name = "STRICHLINIE"; break;
                    case "es": name = "TRAZOS"; break;
                    case "ja":
                    case "zh-CN": name = "DASHED"; break;
                    case "ru": name = "штриховая"; break;
                }
                if (!linetypeTable.Has(name))
                    database.LoadLineTypeFile(name, "acad.lin");
                if (linetypeTable.Has(name))
                    objectId = linetypeTable[name];                    
            }
            catch { }
            return objectId;
        }

        public static ObjectId GetContinuousLineStyle(this Database database, Transaction transaction)
        {
            ObjectId objectId = ObjectId.Null;
            try
            {
                LinetypeTable linetypeTable = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
                if (!linetypeTable.Has("CONTINUOUS")) 
                    database.LoadLineTypeFile("CONTINUOUS", "acad.lin");
                if (linetypeTable.Has("CONTINUOUS"))
                    objectId = linetypeTable["CONTINUOUS"];
            }
            catch { }
            return objectId;
        }

        internal static CultureInfo CurrentCulture { get; set; }

        /// <summary>
        /// Order matters: CurrentCulture must be set before GetCurrentLanguageName runs, because
        /// that method reads it. A null culture makes it throw.
        /// </summary>
        public static void SetCulture(CultureInfo culture)
        {
            Strings.Culture = culture;
            CurrentCulture = culture;
            CurrentLanguageName = GetCurrentLanguageName();
        }

        public static string CurrentLanguageName { get; private set; }

        /// <summary>
        /// zh-CN and pt-BR keep their tag and other cultures use their two-letter code. Any result
        /// not in the supported list becomes en, so pt-BR ends as en.
        /// </summary>
        private static string GetCurrentLanguageName()
        {
            string cultureTag = CurrentCulture.IetfLanguageTag;
            string language = cultureTag == "zh-CN" || cultureTag == "pt-BR" ? cultureTag : CurrentCulture.TwoLetterISOLanguageName;
            if (!IFASupportedLanguages.Contains(language))
            {
                language = "en";
            }
            return language;
        }

        public static string DocumentName => Application.DocumentManager.MdiActiveDocument.Name;

        public static bool IsLoggingEnabled = false;

        /// <summary>
        /// Per-axis tolerance that MapPoint.Equals uses while DistanceTolerance is zero or less.
        /// </summary>
        public static double XYTolerance = 1.0E-06;        
        /// <summary>
        /// Planar distance tolerance for MapPoint.Equals. LayerConfiguration.LoadLayerConfiguration
        /// sets it to the configuration's boundary gap tolerance.
        /// </summary>
        public static double DistanceTolerance = 0.0;        

        public static double MaxUnitBoundaryGapTolerance = 1.0;

        public static bool DoNotShowSummaryWindow = false;

        /// <summary>
        /// Keeps validation results per document and raises change events for UI state. Both events
        /// pass a null sender and null args.
        /// </summary>
        public static class ValidationErrors
        {
            public static event EventHandler OnLastRunChanged;

            private static bool _isLastRunAvailable = false;
            public static bool IsLastRunAvailable
            {
                get { return _isLastRunAvailable; }
                // Raises the event on every assignment, even if unchanged.
                set
                {
                    _isLastRunAvailable = value;
                    OnLastRunChanged?.Invoke(null, null);
                }
            }
            
            public static event EventHandler IsRunInProgressChanged;
            private static bool _isRunInProgress = false;
            public static bool IsRunInProgress
            {
                get { return _isRunInProgress; }
                set
                {
                    _isRunInProgress = value;
                    IsRunInProgressChanged?.Invoke(null, null);
                }
            }

            /// <summary>
            /// Keyed by the active document's Name, so each open drawing keeps its own result list.
            /// </summary>
            private static Dictionary<string, List<ErrorEntity>> _ErrorCache = new Dictionary<string, List<ErrorEntity>>();

            /// <summary>
            /// Reading returns null, not an empty list, when the active document has no entry.
            /// Setting stores the list for the active document and sets IsLastRunAvailable true
            /// only for a non-null, non-empty list, which also raises OnLastRunChanged.
            /// </summary>
            public static List<ErrorEntity> Errors
            {
                get
                {
                    return _ErrorCache.ContainsKey(DocumentName) ? _ErrorCache[DocumentName] : null;
                }
                set
                {
                    _ErrorCache[DocumentName] = value;
                    IsLastRunAvailable = (Errors != null) ? Errors.Count > 0 : false;
                }
            }

            /// <summary>
            /// Drops the active document's entry without changing IsLastRunAvailable or raising any
            /// event.
            /// </summary>
            public static void ClearErrors()
            {
                if (_ErrorCache.ContainsKey(DocumentName))
                    _ErrorCache.Remove(DocumentName);
            }

            public static bool PauseReactors = false;
        }
    }    
}
