namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    using System.Windows;
    using ArcGISForCad.UI.Common;

    /// <summary>
    /// View model for <see cref="DefinitionQueryView"/>.
    /// </summary>
    internal class DefinitionQueryViewModel : ViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DefinitionQueryViewModel"/> class.
        /// </summary>
        /// <param name="currentDefinitionQuery">Definition query of the layer.</param>
        public DefinitionQueryViewModel(string currentDefinitionQuery)
        {
            // The query is edited in place; the caller reads it back after the window closes.
            this.DefinitionQuery = currentDefinitionQuery;
            
            this.Commands.AddCommand(
                "Set",
                this.SetCommand);
        }

        /// <summary>
        /// Gets a value indicating whether window is closed by hitting 'set'.
        /// </summary>
        public bool ClosedBySetButton { get; private set; }

        /// <summary>
        /// Gets or sets definition query.
        /// </summary>
        public string DefinitionQuery { get; set; }

        /// <summary>
        /// Set Command.
        /// </summary>
        /// <param name="obj">NA.</param>
        private void SetCommand(object obj)
        {
            // The flag is set before closing so the caller can tell Set from a plain close; any
            // other close leaves it false.
            this.ClosedBySetButton = true;
            this.CloseTrigger = true;
        }
    }
}
