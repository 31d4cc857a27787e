using System;
using System.Threading.Tasks;

using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Services;

using ArcGISForCad.App;
using ArcGISForCad.Authentication;
using ArcGISForCad.Resources.Localization;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

using Exception = System.Exception;

namespace ArcGISForAutoCAD.App;

/// <summary>
/// Represents only the LISP commands available to user
/// </summary>
// ReSharper disable once InconsistentNaming
internal static class SessionLspCommands
{
   /// <summary>
   /// This command allows AutoCAD user to sign in to a portal with a user name and password
   /// </summary>
   [LispFunction("esri_credential_Set")]
   // ReSharper disable once UnusedMember.Global
   // ReSharper disable once InconsistentNaming
   public static object SetCredentialLspCommand(ResultBuffer arguments)
   {
      var resultBuffer = new ResultBuffer();
      // The argument checks run in order: missing arguments, network, count, then each text
      // argument in position; the first failure fills the error buffer and returns it.
      if (arguments == null)
      {
         return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
      }

      if (!Active.Session.NetworkAvailable)
      {
         return resultBuffer.AddLispErr(Strings.Command_RequiresNetworkConnection);
      }

      try
      {
         if (!arguments.HasValidArgumentCount(3, resultBuffer))
         {
            return resultBuffer;
         }

         // URL of the Portal
         if (!arguments.HasValidTextArgument(0, resultBuffer))
         {
            return resultBuffer;
         }

         // Username
         if (!arguments.HasValidTextArgument(1, resultBuffer))
         {
            return resultBuffer;
         }

         // Password for the username
         if (!arguments.HasValidTextArgument(2, resultBuffer))
         {
            return resultBuffer;
         }

         var url = arguments.GetArgAt(0).Value.ToString();
         var userName = arguments.GetArgAt(1).Value.ToString();
         var password = arguments.GetArgAt(2).Value.ToString();
         // Task.Run keeps the blocking .Result off the AutoCAD synchronization context, so the
         // sign-in continuation cannot deadlock on the command thread.
         var task = Task.Run(() => CredentialHelper.SignInWithPassword(new Uri(url), userName, password));
         // Waiting on .Result wraps failures in AggregateException, which the catch reports by its
         // message.
         return !task.Result
            ? resultBuffer.AddLispErr(Strings.LispError_GenericError)
            : resultBuffer.AddLispT();
      }
      catch (Exception exception)
      {
         resultBuffer.AddLispErr(exception.Message);
      }

      return resultBuffer;
   }

   /// <summary>
   /// This command allows AutoCAD user to enable or disable vertical unit conversion
   /// </summary>
   [LispFunction("esri_convert_z")]
   // ReSharper disable once UnusedMember.Global
   public static object ConvertVerticalUnitsSystemCommand(ResultBuffer arguments)
   {
      var resultBuffer = new ResultBuffer();

      try
      {
         // A missing argument or nil is treated as false and T as true; an empty buffer makes
         // GetArgAt throw, which the catch reports.
         var boolString = arguments?.GetArgAt(0).TypeCode == (int)LispDataType.T_atom ? bool.TrueString : arguments?.GetArgAt(0).Value?.ToString();
         if (boolString == null)
         {
            boolString = "false";
         }

         if (!bool.TryParse(boolString, out var result))
         {
            return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
         }

         if (result)
         {
            AfcSession.CurrentSession.EnableVerticalUnitsConversion();
         }
         else
         {
            AfcSession.CurrentSession.DisableVerticalUnitsConversion();
         }

         // The method returns the stored setting, not the requested value, so the caller sees the
         // actual resulting state.
         return resultBuffer.AddReturnBool(AfcSession.CurrentSession.AppSettings.ConvertVerticalUnits);
      }
      catch (Exception ex)
      {
         // The inner exception's message is preferred, because wrappers such as
         // TargetInvocationException hide the real cause.
         return resultBuffer.AddLispErr(ex?.InnerException?.Message ?? ex.Message);
      }
   }
}
