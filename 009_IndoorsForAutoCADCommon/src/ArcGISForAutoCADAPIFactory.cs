/*
 * Gives process-wide access to a single ArcGISForAutoCADAPI, backed by AFANetAPI.
 */
namespace IndoorsForAutoCAD.Common {
    public static class ArcGISForAutoCADAPIFactory {
        private static ArcGISForAutoCADAPI _AFACommands;

        public static ArcGISForAutoCADAPI Instance {

            get {
                // Created on the first read; later reads return the same object.
                if (_AFACommands == null) {
                    _AFACommands = new AFANetAPI();
                }
                return _AFACommands;
            }
        }
    }
}
