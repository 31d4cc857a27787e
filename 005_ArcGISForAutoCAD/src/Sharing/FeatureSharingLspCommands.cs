/*
 * Implements the esri_featurelayer_share AutoLISP function, which publishes named document feature
 * layers as a hosted feature service on a portal. The arguments arrive as a ResultBuffer holding
 * the service name, comma-separated layer names and portal URL, plus optional keyed settings that
 * Unwrap turns into FeatureServiceItemSharingOptions. Checks run in a fixed order: coordinate
 * system, writable drawing, arguments, layers, portal test, sign-in, user capability and name
 * availability. The first failure returns a LISP error buffer. Async portal calls are awaited by
 * blocking on Task.Run(...).Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Portal;
using ArcGISForCad.Rest;
using ArcGISForCad.Rest.FeatureService;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Sharing;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace ArcGISForAutoCAD.Sharing
{
  /// <summary>
  /// Sharing commands
  /// </summary>
  internal static class FeatureSharingLspCommands
  {
    #region LSP commands
    /// <summary>
    /// The function returns either one string, the portal item URL, or a buffer of AddLispErr
    /// entries. Exceptions thrown inside the try become one error entry.
    /// </summary>
    [LispFunction("esri_featurelayer_share")]
    public static object FeatureLayerShare(ResultBuffer rb)
    {
      // Check for null or missing arguments
      if (rb == null || rb.AsArray().Length < 3)
      {
        var missingArgumentErrBuffer = new ResultBuffer();
        return missingArgumentErrBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
      }

      try
      {
        // Sharing needs a known coordinate system on the active map, so an unknown WKT stops the
        // command here.
        if (Active.Map.IsUnknownWkt)
        {
          return GenericErrorResultBuffer(Strings.CoordinateSystemSelectorFactory_No_coordinate_system_set);
        }

        var doc = Active.AfaDoc;
        if (doc.AcadDocument.IsReadOnly)
        {
          string error = Strings.Command_DrawingReadOnly;
          return GenericErrorResultBuffer(error);
        }

        var args = rb.AsArray();

        string serviceName = args[0].Value as string;
        if (string.IsNullOrWhiteSpace(serviceName))
        {
          return GenericErrorResultBuffer();
        }

        // The second argument is split on commas without trimming, so "Roads,Parcels" gives two
        // names. A non-string value yields null.
        var layersCsv = (args[1].Value as string)?.Split(',').Select(g => new InsensitiveComparisonString(g)).ToArray();
        if (layersCsv == null || layersCsv.Length == 0)
        {
          return GenericErrorResultBuffer();
        }
        
        // Names that group as equal, such as "roads,Roads", are rejected so that the count check
        // below can match layers one to one.
        if (layersCsv?.GroupBy(g => g).Any(g => g.Count() > 1) == true)
        {
          return GenericErrorResultBuffer(Strings.Sharing_DuplicateFeatureLayer);
        }

        // Every requested name must match a document feature layer. If three names are given but
        // only two layers are found, the counts differ and the command fails.
        var layers = Active.Map.DocumentFeatureLayers.Where(dfl => layersCsv.Contains(dfl.Name)).ToList();
        if (layers.Count == 0 || layers.Count != layersCsv?.Length)
        {
          return GenericErrorResultBuffer(Strings.FeatureLayerCommand_DocumentFeatureLayerNotFound);
        }

        // If any single layer fails ValidateForSharing for this document, the whole request is
        // rejected.
        if (layers.Any(lyr => !lyr.ValidateForSharing(doc)))
        {
          return GenericErrorResultBuffer(Strings.Sharing_OneOrMoreLayersAreNotShareable);
        }
        
        string portalUrl = args[2].Value as string;
        if (string.IsNullOrWhiteSpace(portalUrl))
        {
          return GenericErrorResultBuffer();
        }

        if (!CommandHelper.VerifyUrl(portalUrl))
        {
          return GenericErrorResultBuffer(Strings.Error_InvalidUrl);
        }

        var uriPortal = new Uri(portalUrl);
        // Task.Run moves the async portal test to the thread pool, and Result blocks the LISP call
        // until the test finishes.
        var sessInitResult = Task.Run(() => AfcSession.PortalManager.TestPortalAsync(uriPortal)).Result;
        if (!sessInitResult)
        {
          return GenericErrorResultBuffer(Strings.PortalSelector_Invalid_PortalUrl);
        }

        // The portal is registered under its absolute URI. A null return ends the command with the
        // generic error.
        var portal = AfcSession.PortalManager.AddPortal(uriPortal, uriPortal.AbsoluteUri);
        if (portal == null)
        {
          return GenericErrorResultBuffer();
        }

        // The sign-in task's result is discarded, and the portal's IsSignedIn flag decides
        // instead.
        _ = Task.Run(() => portal.SignInAsync()).Result;
        if (!portal.IsSignedIn)
        {
          return GenericErrorResultBuffer(Strings.SignIn_BadValues);
        }
        
        if (!portal.User.CanShareHostedFeatureServices)
        {
          return GenericErrorResultBuffer(Strings.Sharing_UserInsufficientCapabilities);
        }

        // The portal becomes the session's current portal only after the sign-in and capability
        // checks pass.
        AfcSession.PortalManager.CurrentPortal = portal;

        var availabilityResult = Task.Run(() => portal.IsFeatureServiceNameAvailable(serviceName)).Result;
        if (!availabilityResult)
        {
          // Return an error:
          return GenericErrorResultBuffer(Strings.Sharing_ServiceInvalidOrAlreadyExists);
        }

        // Unwrap reads only its own named keys from the dictionary built from the buffer.
        var sharingOptions = Unwrap(rb.ToDictionary(), serviceName, portal, layers);

        // Share the layers; the publishing service processes the response of a publish that succeeds:
        var response = Task.Run(() => FeatureLayersPublishingService.Instance.ShareAsFeatureServiceAsync(doc, layers, null, sharingOptions)).Result;
        if (response.Success)
        {
          // Return a single result, the portal URL:
          return new ResultBuffer().AddLispString(response.PortalItem.PortalItemUrl.ToString());
        }

        // Report all errors:
        var errBuffer = new ResultBuffer();
        // Errors are added in order: the generic message first, then the service's message if it
        // is not blank, then the feature service outcome, then each non-blank layer definition
        // message.
        errBuffer.AddLispErr(Strings.Common_AnErrorOccurred);
        if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
        {
          errBuffer.AddLispErr(response.ErrorMessage);
        }

        if (response.FeatureServiceCreateResponse != null)
        {
          errBuffer.AddLispKeyedValue(Strings.Sharing_FeatureServiceResponse, response.FeatureServiceCreateResponse.Success ? Strings.Sharing_FeatureServiceSuccess : Strings.Sharing_FeatureServiceFailure);
        }

        if (response.LayerDefinitionCreateResponses != null)
        {
          // The ?. in the filter skips null layer responses.
          foreach (LayerDefinitionCreateResponse ldResponse in response.LayerDefinitionCreateResponses.Where(ldResponse => !string.IsNullOrWhiteSpace(ldResponse?.Message)))
          {
            errBuffer.AddLispKeyedValue(Strings.Sharing_LayerCreationResponse, ldResponse.Message);
          }
        }
        
        return errBuffer;
      }
      catch (Exception ex)
      {
        var errBuffer = new ResultBuffer();
        // Task.Result wraps failures in an AggregateException, so the inner exception's message is
        // used whenever there is one.
        return errBuffer.AddLispErr(ex.InnerException?.Message ?? ex.Message);
      }
    }

    #endregion

    #region Private tools

    /// <summary>
    /// A null message falls back to the generic missing-argument text, which the bare argument
    /// checks above rely on.
    /// </summary>
    private static ResultBuffer GenericErrorResultBuffer(string error = null)
    {
      var errBuffer = new ResultBuffer();
      return errBuffer.AddLispErr(error ?? Strings.LispError_MissingArgumentGeneric);
    }

    /// <summary>
    /// A null dictionary gives options with only the name, portal and layers set.
    /// </summary>
    private static FeatureServiceItemSharingOptions Unwrap(this Dictionary<string, object> optionalParams,
      string name, AfcPortal portal, IReadOnlyList<AfcDocumentFeatureLayer> docFeatureLayers)
    {
      const string descriptionKey = "Description";
      const string tagsKey = "Tags";
      const string folderKey = "Folder";
      const string shareWithEveryone = "ShareWithEveryone";
      const string disableShareWithOrg = "DisableShareWithOrg";
      const string defaultZKey = "DefaultZ";
      const string shareWithGroupsKey = "GroupsToShareWith";
      const string disableTrackingFieldsKey = "DisableEditorTracking";

      if (optionalParams == null)
      {
        return new FeatureServiceItemSharingOptions(name, portal, docFeatureLayers);
      }

      var description = optionalParams.CheckKeyAndGetValue<string>(descriptionKey);
      var folder = optionalParams.CheckKeyAndGetValue<string>(folderKey);
      var userFolders = portal.User.GetUserFolders();
      // The folder title is looked up in the user's folders to get its id. A missing or unknown
      // title gives an empty id, and the title itself is handled at the end.
      string folderId = folder != null && userFolders.ContainsKey(folder) ? userFolders[folder] : string.Empty;
      var shareEveryone = optionalParams.CheckKeyAndGetValue<bool?>(shareWithEveryone) ?? false;
      // Organization sharing is on unless DisableShareWithOrg is true, and ShareWithEveryone
      // forces it on. For example, both set to true still gives true.
      var shareOrg = (!optionalParams.CheckKeyAndGetValue<bool?>(disableShareWithOrg) ?? true) || shareEveryone;
      var disableTrackingFields = optionalParams.CheckKeyAndGetValue<bool?>(disableTrackingFieldsKey) ?? false;
      var tagsString = optionalParams.CheckKeyAndGetValue<string>(tagsKey);
      var tagsArray = tagsString?.Split(',');
      var tags = tagsArray != null ? new List<string>(tagsArray) : null;

      double? defaultZ = null;
      if (optionalParams.ContainsKey(defaultZKey))
      {
        defaultZ = Convert.ToDouble(optionalParams[defaultZKey]);
      }

      var groupString = optionalParams.CheckKeyAndGetValue<string>(shareWithGroupsKey);
      var groups = groupString?.Split(',').ToList();
      var sharedWithGroups = new List<AfcPortalGroup>();
      if (groups?.Count > 0)
      {
        // Group titles are matched by exact string equality against the user's groups, and titles
        // with no match add nothing.
        foreach (var gr in groups)
        {
          sharedWithGroups.AddRange(portal.User.Groups.Where(userGroup => userGroup.Title == gr));
        }
      }

      // Z defaults are enabled only when DefaultZ was given, otherwise DefaultZ is 0. Editor
      // tracking fields are added unless DisableEditorTracking is true.
      var result = new FeatureServiceItemSharingOptions(name, portal, docFeatureLayers)
      {
        Description = description,
        EnableZDefaults = defaultZ != null,
        DefaultZ = defaultZ ?? 0,
        AddEditFields = !disableTrackingFields,
        Tags = tags ?? new List<string>(1) { "ArcGIS for AutoCAD" },
        ShareWithEveryone = shareEveryone,
        ShareWithOrganization = shareOrg,
        ShareWithGroups = sharedWithGroups,
      };

      // A resolved folder id takes precedence, and a folder name is passed as Folder only when no
      // id was found for it.
      if (!string.IsNullOrWhiteSpace(folderId))
      {
        result.FolderId = folderId;
      }
      else if (!string.IsNullOrWhiteSpace(folder))
      {
        result.Folder = folder;
      }

      return result;
    }

    #endregion
  }
}
