/*
 * Builds the AutoCAD-side core services by handing the map layer, feature layer, locator, session
 * and credential service instances to the AfcCoreServices base constructor.
 */
using System;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.Services;

namespace ArcGISForAutoCAD.Services
{
  internal class AfaCoreServices : AfcCoreServices
  {
    public static AfaCoreServices Instance => new Lazy<AfaCoreServices>().Value;

    public AfaCoreServices() :
      base(
        AfaMapLayerService.Instance,
        AfaFeatureLayerService.Instance,
        AfaLocatorService.Instance,
        AfaSessionService.Instance,
        AfaCredentialService.Instance
      )
    { }

  }
}
