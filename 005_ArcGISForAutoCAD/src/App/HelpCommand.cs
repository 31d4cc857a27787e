/*
 * Provides the help command, which opens the current session's web help address in a separate
 * process and writes a command-line message if that start throws. Also declares Win32 window
 * interop and a helper that goes through each thread of the current process, enumerating that
 * thread's windows to find one by class name and move it to a given rectangle.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForCad.Common;
using ArcGISForCad.Resources.Localization;

using Autodesk.AutoCAD.Runtime;

namespace ArcGISForAutoCAD.App;

/// <summary>
/// Represents the Help command used to enable help in the application
/// </summary>
public static class HelpCommand
{
   #region WinApi Methods

   /// <summary>
   /// Matches the shape of the Win32 thread-window enumeration callback: it receives a window
   /// handle and the caller's value, and returns whether enumeration should continue.
   /// </summary>
   private delegate bool EnumThreadWndProc(nint hWnd, nint lp);

   /// <summary>
   /// Sequential layout keeps the four fields in declaration order, so the struct lines up with the
   /// Win32 rectangle that GetClientRect fills by reference.
   /// </summary>
   [StructLayout(LayoutKind.Sequential)]
   public struct Rect
   {
      public int left;

      public int top;

      public int right;

      public int bottom;
   }

   [DllImport("user32.dll")]
   // ReSharper disable once InconsistentNaming
   private static extern bool EnumThreadWindows(int tid, EnumThreadWndProc callback, nint lp);

   [DllImport("User32")]
   // ReSharper disable once InconsistentNaming
   private static extern int GetClientRect(nint hWnd, ref Rect lpRect);

   [DllImport("user32.dll")]
   // ReSharper disable once InconsistentNaming
   private static extern bool MoveWindow(nint hWnd, int x, int y, int w, int h, bool repaint);

   [DllImport("user32.dll")]
   // ReSharper disable once InconsistentNaming
   private static extern int GetClassName(nint hWnd, StringBuilder buffer, int bufferLength);

   #endregion

   #region Command Methods

   /// <summary>
   /// The command that opens the online help of the application.
   /// </summary>
   [CommandMethod("AFA", "ESRI_Help", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
   public static void ShowHelpCommand()
   {
      try
      {
         // An exception from starting the process, or from reading the help address, becomes a
         // command-line message instead of propagating out of the command.
         SystemProcess.Start(Active.Session.WebHelpUrl);
      }
      catch
      {
         CommandLineMessageService.WriteMessage(Strings.Help_UnableToLaunchOnlineHelp);
      }
   }

   private static void MoveHelpWindow(Rectangle rc)
   {
      // Returning true moves on to the next window; returning false stops enumerating that thread
      // once a window with the matching class name has been moved.
      EnumThreadWndProc callback = (hWnd, lp) =>
      {
         StringBuilder classname = new StringBuilder(260);
         GetClassName(hWnd, classname, classname.Capacity);
         if (classname.ToString() != "HH Parent")
         {
            return true;
         }

         // The window takes the rectangle's left, top, width and height, and the final false skips
         // an immediate repaint.
         MoveWindow(hWnd, rc.Left, rc.Top, rc.Width, rc.Height, false);
         return false;
      };

      // Enumerate threads and windows
      foreach (ProcessThread thread in Process.GetCurrentProcess().Threads)
      {
         // Each thread is enumerated separately, so a match that stops one thread's enumeration
         // does not end the loop over the remaining threads.
         EnumThreadWindows(thread.Id, callback, IntPtr.Zero);
      }
   }
   #endregion
}
