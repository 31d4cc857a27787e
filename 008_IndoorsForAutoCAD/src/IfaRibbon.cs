using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Windows;
using IndoorsForAutoCAD.Resources.Localization;

namespace IndoorsForAutoCAD;

/// <summary>
/// Builds the Indoors ribbon tab once and rebuilds it if a workspace switch or ribbon reload drops
/// it.
/// </summary>
internal static class IfaRibbon
{
	/// <summary>
	/// The Mnemonic associated with the Ribbon Tab
	/// </summary>
	private const string MainRibbonKeyTip = "IN";

	/// <summary>
	/// The Ribbon Tab Id
	/// </summary>
	private const string MainRibbonTabId = "{14FBEF8D-478B-438E-9013-EC8882658AA7}";

	/// <summary>
	/// The Ribbon Tab title
	/// </summary>
	private const string MainRibbonTabTitle = "Indoors";

	private static bool _workspaceEventInitialized;

	/// <summary>
	/// The ribbon parameter is unused; ComponentManager.Ribbon is searched and changed instead.
	/// </summary>
	public static void SetupRibbon(RibbonControl ribbon)
	{
		var inRibbon = ComponentManager.Ribbon;

		// If the Ribbon has already been built once then abort any additional attempts
		// to build it, this could happen on sub-sequent Loads after INETLOAD
		var inTab = inRibbon.FindTab(MainRibbonTabId);
		// Makes repeated calls from workspace and tab events harmless.
		if (inTab != null) return;

		var tab = new RibbonTab()
		          {
			          Title = MainRibbonTabTitle,
			          Id = MainRibbonTabId,
			          KeyTip = MainRibbonKeyTip
		          };

		inRibbon.Tabs.Add(tab);

		// Create Validation Panel
		var checksPanelSource = new RibbonPanelSource()
		                        {
			                        Title = IndoorsForAutoCAD.Resources.Localization.Strings.Ribbon_ValidationTitle
		                        };

		var checksPanel = new RibbonPanel() { Source = checksPanelSource };
		checksPanel.Source.Items.Add(new ConfigureLayersSplitButton());
		checksPanel.Source.Items.Add(new RunChecksButton());
		checksPanel.Source.Items.Add(new ShowResultsButton());
		tab.Panels.Add(checksPanel);

		// Create resources panel - commands: ESRI_INDOORS_HELP
		var resourcesPanelSource = new RibbonPanelSource()
		                           {
			                           Title = IndoorsForAutoCAD.Resources.Localization.Strings.Ribbon_ResourcesTitle
		                           };

		var resourcesPanel = new RibbonPanel() { Source = resourcesPanelSource };
		resourcesPanel.Source.Items.Add(new EsriHelpButton());

		// Row break stacks Resource Center above About in one column.
		var aboutRow = new RibbonRowPanel();
		aboutRow.Items.Add(new ResourceCenterButton());
		aboutRow.Items.Add(new RibbonRowBreak());
		aboutRow.Items.Add(new AboutButton());
		resourcesPanel.Source.Items.Add(aboutRow);
		tab.Panels.Add(resourcesPanel);

		// Event handlers are hooked once even if the tab is built again.
		if (_workspaceEventInitialized) return;

		// A workspace switch may rebuild the ribbon without this tab, so WSCURRENT changes trigger
		// a check.
		Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged +=
			Application_SystemVariableChanged;

		#region Initialize Collection Changed Event for Ribbon Tabs

		//if the tabs are initialized later on, we need to call the SetupRibbon manually upon collection tracking
		ComponentManager.Ribbon.Tabs.CollectionChanged += Tabs_CollectionChanged;

		#endregion

		_workspaceEventInitialized = true;
	}

	private static void Tabs_CollectionChanged(
		object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		RibbonHelper.OnRibbonFound(SetupRibbon);
	}

	private static void Application_SystemVariableChanged(
		object sender, SystemVariableChangedEventArgs e)
	{
		if ((e.Name != null) &&
		    string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
		{
			CreateRibbon();
		}
	}

	/// <summary>
	/// Returns quietly while the ribbon palette or its control does not yet exist.
	/// </summary>
	internal static void CreateRibbon()
	{
		var ribbonPaletteSet = RibbonServices.RibbonPaletteSet;
		if (ribbonPaletteSet == null)
		{
			return;
		}

		var ribbon = ribbonPaletteSet.RibbonControl;
		if (ribbon == null)
		{
			return;
		}

		var esriTab = ribbon.FindTab(MainRibbonTabId);
		if (esriTab == null)
			SetupRibbon(ribbon);
	}
}
