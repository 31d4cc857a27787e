using System;
using System.Threading;
using ArcGISForCad.CoordinateSystem;
using Xunit;

namespace Tests.Session
{
    /// <summary>Coordinate systems whose projection cannot take a pole, set in a new drawing through plug-in 1's LISP functions.</summary>
    public class ProjectionTests
    {
        [Fact]
        public void LambertConicSetInANewDrawing()
        {
            AfaStart.NewDrawing();
            Assert.True(SpinWait.SpinUntil(() => JsonCoordinateSystemRepository.Repository != null, TimeSpan.FromSeconds(30)));

            // The whole-world default project area is projected into the conic, whose south pole lies at infinity.
            Assert.StartsWith("\"PROJCS[\\\"RGF93 / Lambert-93\\\"", AfaStart.Run("(esri_coordsys_set 2154)").Trim());
            Assert.StartsWith("\"PROJCS[\\\"RGF93 / Lambert-93\\\"", AfaStart.Run("(esri_coordsys_get)").Trim());
        }
    }
}
