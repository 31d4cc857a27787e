/*
 * Defines the AutoCAD command-line commands for session settings, templates, portals, extensions,
 * the ribbon, the resource page and the web proxy. Most of them open a CommandHelper in a using
 * block, prompt for a keyword from an option list, and dispatch through a switch whose case labels
 * are the same constants, so list entries and labels must match exactly. Input that matches no
 * case falls through without action, sometimes after a cancellation message. Settings go straight
 * to the active session's AppSettings, templates and portals to the session's managers, and the
 * proxy to process-wide defaults.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;

using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Ribbon;
using ArcGISForCad.App;
using ArcGISForCad.Authentication;
using ArcGISForCad.Common;
using ArcGISForCad.Features;
using ArcGISForCad.Portal;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.About.Views;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace ArcGISForAutoCAD.App;

/// <summary>
/// Represents the AutoCAD commands available to user
/// </summary>
// ReSharper disable once InconsistentNaming
public static class SessionCommands
{
   #region Private Static Fields

   /// <summary>
   /// Built from const strings, which are compile-time values, so naming constants that are
   /// declared further down is fine here.
   /// </summary>
   private static readonly List<string> ConfigCommandOptions = new List<string>
      {
         DensifyCommandOption,
         SplashScreenCommandOption,
      };

   /// <summary>
   /// Offered by ESRI_Portal for a portal that is not signed in; Cancel has no case in the switch,
   /// so choosing it just ends the command.
   /// </summary>
   private static readonly List<string> SignInCommandOptions = new List<string>
      {
         SignInCommandOption,
         RemoveCommandOption,
         CancelCommandOption
      };

   /// <summary>
   /// Offered for a portal that is already signed in; it differs from the sign-in list only in its
   /// first entry.
   /// </summary>
   private static readonly List<string> SignOutCommandOptions = new List<string>
      {
         SignOutCommandOption,
         RemoveCommandOption,
         CancelCommandOption
      };

   #endregion

   #region Private Constants

   /// <summary>
   /// Each constant is both the keyword shown in a prompt and a case label below, so changing one
   /// changes both.
   /// </summary>
   private const string CancelCommandOption = "Cancel";

   private const string DensifyCommandOption = "Densify-curves";

   private const string RemoveCommandOption = "Remove";

   private const string SplashScreenCommandOption = "Splashscreen";

   private const string SignInCommandOption = "signIn";

   private const string SignOutCommandOption = "signOut";

   #endregion

   #region Command Methods

   [CommandMethod("AFA", "ESRI_AboutArcGIS", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
   public static void AboutCommand()
   {
      // ShowModalWindow blocks until the About window closes; the view model gets the current
      // session's service.
      Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(new AboutView(new ArcGISForCad.UI.About.ViewModels.AboutViewModel(AfcSession.CurrentSession.SessionService)));
   }

   /// <summary>
   /// The command allow the user to turn ON|OFF to Densify-Curves or the splash screen.
   /// </summary>
   [CommandMethod("AFA", "Esri_Config", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
   // ReSharper disable once InconsistentNaming
   public static void ConfigCommand()
   {
      using (var helper = new CommandHelper())
      {
         // A cancelled or unrecognised result matches no case and leaves every setting unchanged.
         var selectedOption = helper.PromptStringOptions(string.Empty, ConfigCommandOptions);

         switch (selectedOption)
         {
            case DensifyCommandOption:
               var position = helper.PromptYesNoWithDefaultNo(Strings.Configuration_DensifyCurvesPrompt);
               Active.Session.AppSettings.DensifyCurves = position;
               break;

            case SplashScreenCommandOption:
               var state = helper.PromptYesNoWithDefaultNo(Strings.DisplaySplashScreenPrompt);
               // The prompt asks whether to show the splash screen, but the setting stores the
               // opposite: Yes writes false to DisableSplashScreenOnStartUp, and the session
               // constructor shows the splash screen only when that setting is false.
               Active.Session.AppSettings.DisableSplashScreenOnStartUp = !state;
               break;
         }
      }
   }

   /// <summary>
   /// The command allows us to load additional applications that are managed by Afa
   /// </summary>
   [CommandMethod("AFA", "ESRI_LoadAFAExtension", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
   // ReSharper disable once InconsistentNaming
   public static void LoadAfaExtension()
   {
      using (var helper = new CommandHelper())
      {
         try
         {
            // The name must match a key of SupportedAfaExtensionDictionary exactly, case included,
            // because that dictionary uses the default comparer; blank input ends the command
            // silently.
            var extensionName = helper.PromptString($"Load Assembly", false);
            if (!string.IsNullOrWhiteSpace(extensionName))
            {
               // The indexer throws for a name that is not a key, and the catch below writes that
               // exception to the command line.
               var extensionData = AfaSession.SupportedAfaExtensionDictionary[extensionName];
               // IsLoaded is set only after a successful load, so a second call skips the
               // assembly; if LoadFrom or the splash screen throws, the flag stays false.
               if (extensionData != null && !extensionData.IsLoaded)
               {
                  Assembly.LoadFrom(extensionData.FullDllPath);
                  if (extensionData.ShowSplashScreenOnLoad)
                  {
                     extensionData.ShowSplashScreen();
                  }

                  extensionData.IsLoaded = true;
               }
            }
         }
         catch (System.Exception ex)
         {
            CommandLineMessageService.WriteExceptionMessage(ex);
         }
      }
   }

   /// <summary>
   /// This is a place holder command; it performs no action.
   /// </summary>
   [CommandMethod("AFA", "ESRI_Load", CommandFlags.NoHistory)]
   // ReSharper disable once UnusedMember.Global
   public static void LoadAfa()
   {
   }

   /// <summary>
   /// This command allows the user to manage templates that are associated with the current application
   /// </summary>
   [CommandMethod("AFA", "-ESRI_TemplatePath", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
   // ReSharper disable once UnusedMember.Global
   public static void ManageTemplatesCommand()
   {
      using (var comHelper = new CommandHelper())
      {
         // Blank input prints the cancellation message before any option is handled.
         var selectedOption = comHelper.PromptStringOptions("", new List<string> { "Add", "List", "Delete" });
         if (string.IsNullOrWhiteSpace(selectedOption))
         {
            CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
            return;
         }

         switch (selectedOption)
         {
            case "Add":
               {
                  // An empty path stops with the no-folders message and adds nothing.
                  var newPath = comHelper.PromptString(Strings.Templates_EnterPathToAdd, true);
                  if (string.IsNullOrWhiteSpace(newPath))
                  {
                     CommandLineMessageService.WriteMessage(Strings.Templates_NoFoldersFound);
                     return;
                  }

                  // Success is printed only when AddTemplatesPath returns true; a false result
                  // ends the command with no message.
                  if (AfcSession.TemplatesManager.AddTemplatesPath(newPath))
                  {
                     CommandLineMessageService.WriteMessage(Strings.AddData_Success);
                  }

                  break;
               }

            case "List":
               CommandLineMessageService.WriteMessage(AfcSession.TemplatesManager.TemplatePaths);
               break;
            case "Delete":
               {
                  // The current template paths serve as the keyword choices.
                  var path = comHelper.PromptKeyword(Strings.Templates_SelectPathToRemove, AfcSession.TemplatesManager.TemplatePaths);
                  // A blank result or a cancelled status on the helper ends the command without
                  // removing anything.
                  if (string.IsNullOrWhiteSpace(path) || comHelper.Status == BufferStatus.Cancelled)
                  {
                     return;
                  }

                  // The result of RemoveTemplatesPath picks one of two messages, each formatted
                  // with the chosen path.
                  CommandLineMessageService.WriteMessage(AfcSession.TemplatesManager.RemoveTemplatesPath(path) ? 
                     string.Format(Strings.Locate_LocatorRemoved, path) : 
                     string.Format(Strings.Templates_PathNotRemoved, path));
                  break;
               }
         }
      }
   }

   /// <summary>
   /// Portals allow the user to select or perform a login
   /// </summary>
   [CommandMethod("AFA", "ESRI_Portal", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
   public static async void PortalCommand()
   {
      // Because the method is async void, AutoCAD gets control back at the first await that has
      // not completed; the helper is disposed only after the whole body, awaits included,
      // finishes.
      using (var helper = new CommandHelper())
      {
         var portal = await helper.PromptPortal(Strings.PortalCommand_SelectPortal, AfcSession.PortalManager.Portals, true);
         if (portal == null)
         {
            return;
         }

         // The sign-in state picks the option list, so a signed-in portal offers sign out and any
         // other portal offers sign in.
         var currentConnectionOptions = portal.IsSignedIn
            ? SignOutCommandOptions
            : SignInCommandOptions;

         var selectedOption = helper.PromptStringOptions(string.Empty, currentConnectionOptions);

         if (string.IsNullOrWhiteSpace(selectedOption))
         {
            CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
            return;
         }

         switch (selectedOption)
         {
            case RemoveCommandOption:
               // The removed portal's name is written as confirmation.
               AfcSession.PortalManager.RemovePortal(portal);
               CommandLineMessageService.WriteMessage(portal.Name);
               break;

            // A sign-in that returns false leaves the current portal as it was.
            case SignInCommandOption:
               // The portal signed in to becomes the current one.
               if (await portal.SignInAsync())
                  AfcSession.PortalManager.CurrentPortal = portal;
               break;

            case SignOutCommandOption:
               {
                  // Signing out leaves PortalManager.CurrentPortal unchanged.
                  await portal.SignOutAsync();
                  break;
               }
         }
      }
   }

   /// <summary>
   /// Reset ribbon.
   /// </summary>
   [CommandMethod("AFA", "ESRI_RibbonReset", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
   public static void ResetRibbon()
   {
      using (new CommandHelper())
      {
         AfaRibbon.CreateRibbon();
      }
   }

   /// <summary>
   /// Display the Resource Center online help.
   /// </summary>
   [CommandMethod("AFA", "ESRI_Resources", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
   public static void ResourceCenterCommand()
   {
      // The fixed resource address is started in a separate process with no catch here, so a
      // failure propagates out of the command.
      SystemProcess.Start("https://go.vendor.example/afa-resources");
   }

   /// <summary>
   /// Allow the user to set a proxy server address and credentials
   /// </summary>
   [CommandMethod("AFA", "ESRI_Proxy", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
   // ReSharper disable once InconsistentNaming
   public static void SetupProxyCommand()
   {
      using (new CommandHelper())
      {
         // When no proxy address is returned, the command ends without showing the credential
         // prompt.
         var proxyUrl = HttpUtilities.GetProxyAddress();
         if (proxyUrl == null)
         {
            return;
         }

         // Windows' credential dialog is shown with the proxy address as its target; a null
         // credential leaves the existing proxy settings untouched.
         WindowsCredentialsUi.GetCredentialsVistaAndUp(Strings.Authentication_UI_ProxyCredentialsRequired, proxyUrl.ToString(), out var credential);
         if (credential != null)
         {
            SetProxyCredential(proxyUrl, credential);
         }
      }
   }

   private static void SetProxyCredential(Uri proxyUrl, NetworkCredential credential)
   {
      // The false argument means local addresses also go through the proxy; the proxy replaces the
      // process-wide defaults for later web requests, HttpClient's as well as WebRequest's.
      HttpClient.DefaultProxy = WebRequest.DefaultWebProxy = new WebProxy(proxyUrl, false) { Credentials = credential };
   }

   #endregion
}
