using System.Linq;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.UI.Sharing.ViewModel;
using Xunit;

namespace Tests.UI
{
    public class SharingViewModelTests
    {
        private class TestDocument : AfcDocument { }

        /// <summary>
        /// The handle is enough to tell the layers apart.
        /// </summary>
        private static AfcDocumentFeatureLayer Layer(string name) => new AfcDocumentFeatureLayer(new DocumentFeatureLayerDto { Handle = name });

        [Fact]
        public void SharingListsEachLayerOnceWithOnlyTheSharedOnesSelected()
        {
            var (a, b) = (Layer("A"), Layer("B"));
            // Layer a is both shared and available, yet it must be listed once.
            var vm = new FeatureLayerShareViewModel(new TestDocument(), new[] { a }, new[] { a, b });
            Assert.Equal(new[] { (a, true), (b, false) }, vm.SelectedFeatureLayers.Select(x => (x.ObjectData, x.IsSelected)));
        }
    }
}
