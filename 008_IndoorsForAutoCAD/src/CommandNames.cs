/*
 * Holds the command name strings for the plugin's commands, all sharing one prefix; the validation
 * controller sends ShowResultsCommandName to open the results view after a run.
 */
namespace IndoorsForAutoCAD
{
    internal static class CommandNames
    {
        public const string AutoLoad = "ESRI_INDOORS_AutoLoad";
        public const string Load = "ESRI_INDOORS_Load";
        public const string AboutCommandName = "ESRI_INDOORS_About";
        public const string ConfigureCommandName = "ESRI_INDOORS_Configure";
        public const string RunChecksCommandName = "ESRI_INDOORS_RunChecks";
        public const string ShowResultsCommandName = "ESRI_INDOORS_ShowResults";
        public const string ShowHelpCommandName = "ESRI_INDOORS_Help";
        /// <summary>
        /// The name includes "Quiet", but nothing here controls how quietly it runs; that depends
        /// on the command's handler.
        /// </summary>
        public const string InternalFinishCommandName = "ESRI_INDOORS_QuietFinishCommand";
        public const string ResourcesCommandName = "ESRI_INDOORS_Resources";
        public const string ImportConfigurationCommandName = "ESRI_INDOORS_ImportConfiguration";
        public const string EnableLoggingCommandName = "ESRI_INDOORS_EnableDiagnostics";
    }
}
