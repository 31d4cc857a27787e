/*
 * Registers a command that sets NOMUTT back to 0 so normal prompts and messages show again,
 * without entering history or undo.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace IndoorsForAutoCAD
{
  internal class DocumentCommands {
    [CommandMethod(CommandHelper.CommandGroupName, "ESRI_INDOORS_QuietFinishCommand", CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
    public static void FinishCommand()
    {
      Application.SetSystemVariable("NOMUTT", 0);
    }
  }
}
