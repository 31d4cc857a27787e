using System.Globalization;
using ArcGISForAutoCAD.App;
using Xunit;

namespace Tests.Plugin1
{
    public class DxfConditionTests
    {
        [Theory]
        [InlineData(8, null, true)]           // text-like codes take anything
        [InlineData(10, "2.5", true)]
        [InlineData(10, "east", false)]
        [InlineData(59, "1", false)]          // no range of its own
        [InlineData(62, "256", true)]
        [InlineData(62, "1.5", false)]
        [InlineData(280, "40000", false)]     // over a short
        [InlineData(290, "true", true)]
        [InlineData(290, "1", false)]
        [InlineData(370, "0.25", true)]       // a lineweight in millimetres is whole hundredths
        [InlineData(370, "0.255", false)]
        [InlineData(1043, "1", false)]
        [InlineData(1070, "40000", false)]
        [InlineData(1071, "40000", true)]
        public void ValueMustSuitTheTypeOfItsDxfCode(int code, string value, bool valid)
        {
            // The check reads these decimal texts through the current culture, so it is pinned to
            // the invariant one to get the same results on any machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(valid, AfaSession.IsValidDxfCondition(code, value));
        }
    }
}
