using System;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using IndoorsForAutoCAD.Common;
using IndoorsForAutoCAD.Resources.Localization;
using IndoorsForAutoCAD.UI;
using Xunit;
using static Tests.Indoors.IndoorsDrawing;

namespace Tests.Indoors
{
    /// <summary>
    /// The layer configuration kept in the drawing, and the rules of the settings tabs that edit it.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void ConfigurationSavedInDrawingAndReadInItsUnits()
        {
            var drawing = new IndoorsDrawing();
            drawing.Database.Insunits = UnitsValue.Feet;
            // As Save does, without its message box (WPF) on failure.
            typeof(LayerConfiguration).GetMethod("SaveConfigurationToNamedObjectDictionary", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[]
                { new LayerConfiguration { UnitBoundaryLayer = "Units", MinimumUnitWidth = 3, MinimumUnitArea = 9, UnitBoundaryGapTolerance = 0.01, Units = (int)UnitsValue.Feet }.ToString() });
            drawing.Database.Insunits = UnitsValue.Inches;

            var read = LayerConfiguration.Load();

            Assert.Equal(("Units", 36.0, 1296.0, 0.12, (int)UnitsValue.Inches), (read.UnitBoundaryLayer, Math.Round(read.MinimumUnitWidth, 6), Math.Round(read.MinimumUnitArea, 6), read.UnitBoundaryGapTolerance, read.Units));
            Assert.Equal(0.12, Active.DistanceTolerance);
        }

        [Fact]
        public void OldConfigurationUpgraded()
        {
            new IndoorsDrawing().Database.Insunits = UnitsValue.Feet;
            var read = LayerConfiguration.LoadLayerConfiguration("{\"SchemaVersion\":2,\"MinimumUnitWidth\":4,\"Units\":2,\"UnitBoundaryGapTolerance\":1,\"BlockReference\":\"ROOMTAG\",\"BlockAttribute\":\"NAME\"}");
            Assert.Equal((LayerConfiguration.LatestSchemaVersion, 4.0, LayerConfiguration.DefaultBoundaryGapTolerance, "ROOMTAG", "NAME"),
                (read.SchemaVersion, read.MinimumUnitWidth, read.UnitBoundaryGapTolerance, read.UnitNameBlockReference, read.UnitNameBlockAttribute));
        }

        [Theory]
        [InlineData(nameof(UnitBoundariesViewModel.UnitBoundaryGapTolerance), 0.4, true)]  // over 0.032833 ft in inches
        [InlineData(nameof(UnitBoundariesViewModel.UnitBoundaryGapTolerance), 0.39, false)]
        [InlineData(nameof(UnitBoundariesViewModel.MinimumUnitArea), -1, true)]
        [InlineData(nameof(UnitBoundariesViewModel.MinimumUnitWidth), 0, false)]
        public void UnitBoundarySettingsRanges(string setting, double value, bool error)
        {
            new IndoorsDrawing(("Units", GeometryType.Polyline)).Database.Insunits = UnitsValue.Inches;
            var viewModel = new UnitBoundariesViewModel(null);
            // Defaults come in feet, scaled to the drawing's inches.
            Assert.Equal((36.0, 1296.0, "Units"), (Math.Round(viewModel.MinimumUnitWidth, 6), Math.Round(viewModel.MinimumUnitArea, 6), viewModel.PolylineFeatureLayers[0]));
            typeof(UnitBoundariesViewModel).GetProperty(setting).SetValue(viewModel, value);
            Assert.Equal(error, viewModel[setting] != string.Empty);
        }

        [Theory]
        [InlineData("-", 2, " 123")]
        [InlineData("-", 3, "(No match)")]
        [InlineData("", 1, "Annotation Delimiter:")]
        public void UnitNameSampleParsedFromTheLayersText(string delimiter, int index, string sample)
        {
            var drawing = new IndoorsDrawing(("Names", GeometryType.Annotation));
            drawing.Add(new DBText { TextString = "Room 12 - 123" }, "Names");
            var viewModel = new UnitNamesViewModel(new LayerConfiguration { UnitNameLayer = "Names", UnitNameDelimiter = "?" });
            viewModel.UnitNameDelimiterIndex = index;
            viewModel.UnitNameDelimiterTextString = delimiter;
            Assert.Equal(sample, viewModel.SampleUnitNameText);

            var configuration = new LayerConfiguration();
            viewModel.UnitNameDelimiterIndex = -3;
            viewModel.UpdateConfiguration(ref configuration);
            Assert.Equal(("Names", delimiter, 1), (configuration.UnitNameLayer, configuration.UnitNameDelimiter, configuration.UnitNameDelimiterIndex));
        }
    }
}
