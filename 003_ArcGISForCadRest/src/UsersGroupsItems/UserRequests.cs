/*
 * Shares a portal item owned by the user passed to the constructor. ShareItemAsync builds the
 * share URL from TargetUrl and that user's name, posts the form fields through the base class's
 * PostAsync and PackagePayload, and parses the JSON reply into a SharedWithResponse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using Esri.ArcGISRuntime.Http;
using Esri.ArcGISRuntime.Portal;
using ArcGISForCad.Rest.Annotations;
using ArcGISForCad.Rest.Common;
using ArcGISForCad.Rest.Exceptions;
using Newtonsoft.Json;

namespace ArcGISForCad.Rest.UsersGroupsItems
{
  public class UserRequests : RequestHandler
  {
    private readonly PortalUser _user;

    public UserRequests(string url, PortalUser user) : base(url)
    {
      // Null is rejected here, so ShareItemAsync can read UserName without a check.
      _user = user ?? throw new ArgumentNullException(nameof(user));
    }

    /// <summary>
    ///   To to this requires the app user to be an admin. It might be easier to open the login to each user.
    ///   https://developers.arcgis.com/rest/users-groups-and-items/share-item.htm
    /// </summary>
    public SharedWithResponse ShareItemAsync(string portalItemId, bool everyone, bool organization,
      List<string> groupIds)
    {
      // A new handler and client are created and disposed for each call.
      using (var handler = new ArcGISHttpMessageHandler())
      using (var httpClient = new HttpClient(handler))
      {
        try
        {
          var username = _user.UserName;
          var target = TargetUrl + "/content/users/" + username + "/items/" + portalItemId + "/share";

          // bool.ToString gives "True" or "False". An empty groupIds list sends an empty groups
          // value, while a null list makes string.Join throw ArgumentNullException, which the
          // catch below does not take.
          var parameters = new Dictionary<string, string>
          {
            {"everyone", everyone.ToString(CultureInfo.InvariantCulture)},
            {"org", organization.ToString(CultureInfo.InvariantCulture)},
            {"groups", string.Join(",", groupIds)},
            {"confirmItemControl", "true"},
            {"f", "json"}
          };

          var responseString = PostAsync(httpClient, target, PackagePayload(parameters));
          return JsonConvert.DeserializeObject<SharedWithResponse>(responseString);
        }
        catch (RestResponseException ex)
        {
          // Only RestResponseException is turned into a response, with an empty NotSharedWith and
          // the exception attached; other exceptions escape.
          return new SharedWithResponse
          {
            ItemId = portalItemId,
            Exception = ex,
            NotSharedWith = Array.Empty<string>()
          };
        }
      }
    }
  }
}
