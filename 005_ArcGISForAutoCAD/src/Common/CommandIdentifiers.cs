using ArcGISForAutoCAD.App;

namespace ArcGISForAutoCAD.Common
{
    /// <summary>
    /// Group and global names for command registration, taken from the command name table.
    /// </summary>
    internal static class CommandIdentifiers
    {
        public const string BasicCommandGroupName = "AFA";
        public const string LocateCommand = CommandNames.LocateCommandName;
        public const string LocateManage = CommandNames.LocatorManageCommandName;
        public const string Locate = CommandNames.LocateCommandLineCommandName;
    }
}
