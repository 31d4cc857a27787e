using ArcGISForAutoCAD.Ribbon.Panels;
using Autodesk.Windows;

namespace ArcGISForAutoCAD.Ribbon
{
    /// <summary>
    /// Builds the plug-in's ribbon tab with its panels.
    /// </summary>
    internal static class AfaRibbon
    {
        private const string TabId = "{4301ECBC-EEA3-4296-8DCC-2EEBD46FD955}";
        private const string TabTitle = "GIS";
        private const string TabKeyTip = "GI";

        /// <summary>
        /// Adds the tab unless the ribbon already has it, so repeated calls are harmless.
        /// </summary>
        public static void SetupRibbon(RibbonControl ribbon)
        {
            if (ribbon.FindTab(TabId) != null)
                return;

            var tab = new RibbonTab { Title = TabTitle, Id = TabId, KeyTip = TabKeyTip };
            ribbon.Tabs.Add(tab);
            tab.Panels.Add(new ProjectPanel());
            tab.Panels.Add(new ContentsPanel());
            tab.Panels.Add(new EditPanel());
            tab.Panels.Add(new ExtensionsPanel());
            tab.Panels.Add(new ResourcePanel());
        }

        /// <summary>
        /// Rebuilds the tab from scratch; does nothing while the host has no ribbon.
        /// </summary>
        public static void CreateRibbon()
        {
            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null)
                return;

            var tab = ribbon.FindTab(TabId);
            if (tab != null)
                ribbon.Tabs.Remove(tab);
            SetupRibbon(ribbon);
        }
    }
}
