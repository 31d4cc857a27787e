/*
 * Holds one process-wide list of extra context-menu items, each built from a header text and a
 * command.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;

namespace ArcGISForCad.UI.FeatureDataset
{
    internal static class FeatureLayerContextMenuExtension
    {
        private static readonly List<MenuItem> _additionalItems = new List<MenuItem>();

        public static List<MenuItem> AdditionalItems
        {
            // Each read returns a new copy of the list, so callers can't add or remove shared
            // entries, but the MenuItem objects inside are the same instances.
            get => new List<MenuItem>(_additionalItems);
        }

        public static void AddMenuItem(string itemName, ICommand command)
        {
            var content = new MenuItem()
            {
                Header = itemName,
                Command = command
            };
            _additionalItems.Add(content);
        }



    }
}
