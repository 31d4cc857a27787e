using ArcGISForCad.Resources.Localization;
using Xunit;

namespace Tests.Session
{
    /// <summary>
    /// -ESRI_CoordinateSystem, the command-line half of the command whose dialog (CoordinateSystemSelectorView) ends in
    /// the same AfcMap.SetSpatialReference.
    /// </summary>
    public class CoordinateSystemCommandTests
    {
        [Fact]
        public void SetByWkidThenListRefusingAnUnknownWkid()
        {
            AfaStart.NewDrawing();
            Assert.Contains(Strings.CoordinateSystem_InvalidWKID, AfaStart.Run("-ESRI_CoordinateSystem", "Set", "99999999"));
            Assert.Contains(Strings.CoordinateSystem_No_WKT_found, AfaStart.Run("-ESRI_CoordinateSystem", "List"));

            Assert.Contains(Strings.Command_Finished, AfaStart.Run("-ESRI_CoordinateSystem", "Set", "32633"));
            Assert.Contains("UTM zone 33N", AfaStart.Run("-ESRI_CoordinateSystem", "List"));
        }
    }
}
