/*
 * Registers ESRI_INDOORS_Load, a command kept out of history whose body is empty.
 */
using Autodesk.AutoCAD.Runtime;

namespace IndoorsForAutoCAD
{
  public static class SessionCommands
  {
    [CommandMethod(CommandHelper.CommandGroupName, "ESRI_INDOORS_Load", CommandFlags.NoHistory)]
    public static void LoadIfa()
    {
    }
  }
}
