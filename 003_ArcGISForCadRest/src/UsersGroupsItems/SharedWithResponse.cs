using System;
using Newtonsoft.Json;
using ArcGISForCad.Rest.Exceptions;

namespace ArcGISForCad.Rest.UsersGroupsItems
{
  public class SharedWithResponse
  {
    /// <summary>
    ///   An array of groups IDs that could not be shared with. This is the case if the item is already shared with a group, if the item belongs to the group, or if the group can't be found.
    /// </summary>
    [JsonProperty("notSharedWith")]
    public string[] NotSharedWith { get; set; }

    [JsonProperty("itemId")] public string ItemId { get; set; }
    /// <summary>
    /// Never serialized; set only when the request fails so callers can tell failure from an empty
    /// share list.
    /// </summary>
    [JsonIgnore] public RestResponseException Exception { get; set; }
  }
}
