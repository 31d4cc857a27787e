using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Common.SplashScreen;
using ArcGISForAutoCAD.Services;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

using Exception = Autodesk.AutoCAD.Runtime.Exception;

using FieldType = ArcGISForCad.Layers.FeatureLayers.FieldType;

namespace ArcGISForAutoCAD.App;

/// <summary>
/// This class represent the application session.
/// </summary>
internal class AfaSession : AfcSession
{
   #region Private Instance Fields

   /// <summary>
   /// Supported culture codes for help localization
   /// </summary>
   private static List<string> AfcSupportedLanguages = new List<string>
   {
      "de", // German
      "en", // English
      "es", // Spanish
      "fr", // French
      "it", // Italian
      "ja", // Japan
      "pt-BR", // Brazilian Portuguese
      "ru", // Russian
      "zh-CN" // Chinese
   };

   // Default fields added to every feature layer.
   private static readonly IEnumerable<AfcFieldDto> ReportingFields = new[]
   {
      new AfcFieldDto {FieldName = "EntityHandle", ShouldPersist = false, FieldType = FieldType.String, Editable = false, ReadOnly = true},
      new AfcFieldDto {FieldName = "EntityType", ShouldPersist = false, FieldType = FieldType.String, Editable = false, ReadOnly = true}
   };


   // Extensions that can be loaded on demand, by name.
   public static readonly Dictionary<string, AfaExtensions.SupportedAFAExtension> SupportedAfaExtensionDictionary = new()
   {
      {"HelloWorldCAD", new AfaExtensions.HelloWorldCadExtension() },
      {"ArcGISIndoors", new AfaExtensions.IndoorsExtension() },
   };

   #endregion

   #region Private Constants

   /// <summary>
   /// Value for showing help. For more see: https://msdn.microsoft.com/en-us/library/vstudio/system.windows.forms.helpnamespacecontroller.showhelp(v=vs.100).aspx
   /// </summary>
   private const string HelpFileName = "arcgis_for_autocad.chm";
   /// <summary>
   /// Combined as leader, localization folder, trailer; with "fr" the result is the leader, then
   /// "fr", then the trailer, so the leader ends with a slash and the trailer starts with one.
   /// </summary>
   private const string WebHelpFileUrlLeader = "https://resources.arcgis.com/";
   private const string WebHelpFileUrlTrailer = "/help/arcgis-for-autocad/";

    /// <summary>
    /// Hidden fields not visible to the end user.
    /// </summary>
    private static readonly IEnumerable<AfcFieldDto> WebFeatureServiceReportingFields = new[]
   {
      new AfcFieldDto {FieldName = "EditState", ShouldPersist = false, FieldType = FieldType.String, Editable = false, ReadOnly = true}
   };

   #endregion

    #region Constructors

    /// <summary>
    /// Default constructor.
    /// </summary>
    public AfaSession() : base(AfaCoreServices.Instance)
   {
      // Any AutoCAD runtime exception in a step stops the remaining steps, so a failed theme read
      // leaves the help paths and the window handle unset.
      try
      {
         // Set the current theme using the activated system variable.
         UpdateDisplayTheme();

         // Set the default fields of the feature layers
         ConfigureModel();

         // Set the help path for the different localizations
         HelpPath = BuildHelpPath();
         // Unlike HelpPath, this falls back to English and so is non-null unless reading the
         // culture throws.
         WebHelpUrl = BuildWebHelpURL();

         // Listen for system variable changed to update the active theme.
         Application.SystemVariableChanged += ApplicationOnSystemVariableChanged;

         // Read and set the AutoCAD application window handle for use as a parent for WPF windows
         ApplicationWindowHandle = Application.MainWindow.Handle;

         // The splash screen comes after the window handle is set, so it can be parented to the
         // main window.
         CommandLineMessageService.WriteMessage(Strings.AfaSession_AfaSession_Initializing);

         if (!AppSettings.DisableSplashScreenOnStartUp)
         {
            SplashScreenFactory.ShowSplashScreen();
         }
      }
      catch (Exception exception)
      {
         CommandLineMessageService.WriteExceptionDebugMessage(exception);
         CommandLineMessageService.WriteMessage(Strings.AfaSession_FailedToInitialize);
      }
   }

   #endregion

   #region Private Static Properties

   /// <summary>
   /// Gets the geographic location command list.
   /// </summary>
   /// <value>The geolocation command list.</value>
   private static List<string> GeolocationCommandList
   {
      // A new list on every read, so callers cannot change the vetoed set.
      get
      {
         return new List<string>
         {
            "_geographiclocation",
            "geographiclocation",
            ".geographiclocation"
         };
      }
   }

   #endregion

   #region Public Methods

   /// <summary>
   /// Verifies if a supplied value is valid for a given DXF Code.
   /// See: http://www.autodesk.com/techpubs/autocad/acad2000/dxf/group_code_values.htm
   /// </summary>
   /// <param name="code">The DXF Code.</param>
   /// <param name="value">The value to verify.</param>
   /// <returns></returns>
   public static bool IsValidDxfCondition(int code, string value)
   {
      try
      {
         // Codes -5 to 9 are text-like and accept any value, including null or empty.
         if (code >= -5 && code <= 9)
         {
            return true;
         }

         // Codes 10 to 58 are coordinates and doubles and must parse as double under the current
         // culture.
         if (code > 9 && code <= 58)
         {
            double internalValue;
            return double.TryParse(value, out internalValue);
         }

         if (code >= 60 && code <= 99)
         {
            int internalValue;
            return int.TryParse(value, out internalValue);
         }

         if (code >= 100 && code <= 105)
         {
            return true;
         }

         if (code >= 210 && code <= 230)
         {
            double internalValue;
            return double.TryParse(value, out internalValue);
         }

         // Ranges not listed here (59, 106 to 209, 231 to 279, 420 to 998, and so on) fall through
         // to false.
         if (code >= 280 && code <= 289)
         {
            short internalValue;
            return short.TryParse(value, out internalValue);
         }

         if (code >= 290 && code <= 299)
         {
            bool internalValueBool;
            return bool.TryParse(value, out internalValueBool);
         }

         if (code >= 300 && code <= 309)
         {
            return true;
         }

         if (code >= 310 && code <= 319)
         {
            return true;
         }

         if (code >= 320 && code <= 329)
         {
            return true;
         }

         if (code >= 330 && code <= 339)
         {
            return true;
         }

         if (code >= 340 && code <= 349)
         {
            return true;
         }

         if (code >= 350 && code <= 359)
         {
            return true;
         }

         if (code >= 360 && code <= 369)
         {
            return true;
         }

         // Lineweight codes accept a short, or a double that becomes a whole short once multiplied
         // by 100: "0.25" becomes 25 and passes, while "0.255" becomes 25.5 and fails.
         if (code >= 370 && code <= 379)
         {
            short value370;
            if (short.TryParse(value, out value370))
            {
               return true;
            }

            double value370Alt;
            if (!double.TryParse(value, out value370Alt))
            {
               return false;
            }

            value370Alt *= 100;
            return short.TryParse(value370Alt.ToString(CultureInfo.InvariantCulture), out value370);
         }

         if (code >= 380 && code <= 389)
         {
            short internalValue;
            return short.TryParse(value, out internalValue);
         }

         if (code >= 390 && code <= 399)
         {
            return true;
         }

         if (code >= 400 && code <= 409)
         {
            short internalValue;
            return short.TryParse(value, out internalValue);
         }

         if (code >= 410 && code <= 419)
         {
            return true;
         }

         // The 999 to 1005 and 1010 to 1071 ranges cover extended-data codes; 1043 to 1069 are
         // rejected.
         if (code >= 999 && code <= 1005)
         {
            return true;
         }

         if (code >= 1010 && code <= 1042)
         {
            double internalValue;
            return double.TryParse(value, out internalValue);
         }

         if (code == 1070)
         {
            short internalValue;
            return short.TryParse(value, out internalValue);
         }

         if (code == 1071)
         {
            int internalValue;
            return int.TryParse(value, out internalValue);
         }

         return false;
      }
      catch
      {
         // The TryParse calls do not throw, so every path normally ends in a return above.
         return false;
      }
   }

   #endregion

   #region Private Static Methods

   /// <summary>
   /// Builds the help path for any detected culture defaulting to English. Links files
   /// are deployed in standard MSI installations to the [Install root]\[Localization]
   /// (for example, C:\ProgramData\Autodesk\ApplicationPlugins\ArcGAC_Install\en-CA\).
   /// When overriding installation the target Help folder can be found here:
   /// [Install root]\Contents
   /// </summary>
   /// <returns></returns>
   private static string BuildHelpPath()
   {
      try
      {
         // The LCID comes from the running AutoCAD product, not from the user's Windows culture.
         var productCultureInfo = new CultureInfo(SystemObjects.DynamicLinker.ProductLcid);
         var appFolder = Assembly.GetExecutingAssembly().Location;
         appFolder = Path.GetDirectoryName(appFolder);
         if (appFolder == null)
         {
            return null;
         }

         var ietfFolder = productCultureInfo.IetfLanguageTag;
         // Only Chinese and Brazilian Portuguese use a regional folder; every other culture uses
         // the two-letter code, so "en-CA" maps to "en".
         var localizationFolder = ietfFolder == "zh-CN" || ietfFolder == "pt-BR" ? ietfFolder : productCultureInfo.TwoLetterISOLanguageName;
         var helpPath = Path.Combine(appFolder, localizationFolder);
         helpPath = Path.Combine(helpPath, HelpFileName);
         // The lookup order is the localized folder, then the install folder, then Resources; null
         // means no help file was found.
         if (File.Exists(helpPath))
         {
            return helpPath;
         }

         var alternateHelpPath = Path.Combine(appFolder, HelpFileName);
         if (File.Exists(alternateHelpPath))
         {
            return alternateHelpPath;
         }

         var anotherPath = Path.Combine(appFolder, "Resources", HelpFileName);
         return File.Exists(anotherPath) ? anotherPath : null;
      }
      catch
      {
         return null;
      }
   }

   private static string BuildWebHelpURL()
   {
        try
        {
            var productCultureInfo = new CultureInfo(SystemObjects.DynamicLinker.ProductLcid);
            var ietfFolder = productCultureInfo.IetfLanguageTag;
            var localizationFolder = ietfFolder == "zh-CN" || ietfFolder == "pt-BR" ? ietfFolder : productCultureInfo.TwoLetterISOLanguageName;
            // Cultures without online help fall back to English; "ko" becomes "en".
            if (!AfcSupportedLanguages.Contains(localizationFolder)) localizationFolder = "en";
            return WebHelpFileUrlLeader + localizationFolder + WebHelpFileUrlTrailer;
        }
        catch { return null; }
    }

   /// <summary>
   /// Handle system variable updates for the display theme and the number format
   /// </summary>
   /// <param name="sender"></param>
   /// <param name="e"></param>
   // ReSharper disable once IdentifierTypo
   // ReSharper disable once InconsistentNaming
   private static void ApplicationOnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
   {
      try
      {
         // Names are compared exactly in upper case, as AutoCAD reports them.
         switch (e.Name)
         {
            case "COLORTHEME":
               UpdateDisplayTheme();
               break;

            case "LUPREC":
               // No active document is a valid state, so the call is skipped instead of throwing.
               Active.AfaDoc?.UpdateNumberFormatInfo();
               break;
         }
      }
      catch (Exception exception)
      {
         CommandLineMessageService.WriteExceptionDebugMessage(exception);
      }
   }

   /// <summary>
   /// Sets the default fields for the default feature classes.
   /// </summary>
   private static void ConfigureModel()
   {
       // Configure default fields from AFA
       AfcFeatureLayer.DefaultFields = ReportingFields;
       AfcWebFeatureLayer.DefaultEditFields = WebFeatureServiceReportingFields;

       //Set Condition View Model Properties
       CompositeConditionViewModel.ComparisonTypes = new ObservableCollection<Comparison>(new List<Comparison>(){Comparison.Equal});

   }

   /// <summary>
   // Veto API commands invoked by Geolocation when there are any web feature layers present in the drawing
   // This is to avoid undefined behavior caused by the RaceCondition between services trying to get the
   // document lock.
   /// </summary>
   private static void DocumentManager_DocumentLockModeChanged(object sender, DocumentLockModeChangedEventArgs e)
   {
      try
      {
         // The comparison is case-insensitive, and prefixed forms such as "_" and "." are listed
         // explicitly.
         if (!GeolocationCommandList.Contains(e.GlobalCommandName.ToLower()))
         {
            return;
         }

         // Documents that the add-in has not attached data to are never vetoed.
         var afaDocument = e.Document.UserData["ESRI_DocData"] as Document.AfaDocument;
         if (afaDocument == null)
         {
            return;
         }

         if (!afaDocument.Map.HasWebFeatureLayers)
         {
            return;
         }

         CommandLineMessageService.WriteMessage(Strings.Geolocation_Vetoed);
         // The veto is only issued when web feature layers exist, because those layers compete
         // with the geolocation command for the document lock.
         e.Veto();
      }
      catch
      {
         // ignored
      }
   }

   /// <summary>
   /// Updates the display theme.
   /// </summary>
   // ReSharper disable once InconsistentNaming
   private static void UpdateDisplayTheme()
   {
      try
      {
         var colorValue = Convert.ToInt32(Application.GetSystemVariable("COLORTHEME"));

         // COLORTHEME 1 is the light theme, and every other value is treated as dark.
         AfcSession.CurrentSession.DisplayTheme = colorValue == 1 ? ApplicationDisplayThemeEnum.Light : ApplicationDisplayThemeEnum.Dark;
         // The session value is copied to the WPF theme service so that open views update.
         ArcGISForCad.UI.Common.Themes.ThemeService.Instance.CurrentDisplayTheme = AfcSession.CurrentSession.DisplayTheme;
      }
      catch (Exception exception)
      {
         CommandLineMessageService.WriteExceptionDebugMessage(exception);
      }
   }
   #endregion


}
