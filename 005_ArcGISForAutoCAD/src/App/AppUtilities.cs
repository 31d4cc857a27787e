using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.App;

/// <summary>
/// Represents utility methods used throughout the application
/// </summary>
public static class AppUtilities
{

   /// <summary>
   /// Checks the network connection and posts a notification if this is not connected.
   /// </summary>
   /// <param name="logMessage"></param>
   /// <param name="message"></param>
   /// <returns></returns>
   // ReSharper disable once InconsistentNaming
   public static bool CheckNetwork(bool logMessage = true, string message = null)
   {
      if (Active.Session.NetworkAvailable)
      {
         return true;
      }

      // When logMessage is false, the method only reports availability and writes nothing.
      if (logMessage)
      {
         CommandLineMessageService.WriteMessage(message ?? Strings.Command_RequiresNetworkConnection);
      }

      return false;
   }
}
