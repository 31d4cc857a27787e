/*
 * Holds one portal search's settings and turns them into runtime PortalQueryParameters.
 * ToPortalQueryParameters builds the query text from terms for item type, excluded type keywords,
 * group, owner, organization and access, then the raw search string. Each term comes from the
 * portal's user data or from the flags and enums set here. A set envelope is projected to WGS84 as
 * the bounding box, and then no sort field is sent. The equality components are the portal and
 * every setting, so a copy made by the copy constructor matches its source.
 */
using System;
using System.Collections.Generic;
using ArcGISForCad.Common;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Security;
using ArcGISForCad.Portal.Connection;

namespace ArcGISForCad.Portal
{
  public class PortalSearchOptions: ValueObject<PortalSearchOptions>
  {
    public enum FieldSortOrder
    {
      Ascending,
      Descending
    }

    /// <summary>
    /// Values combine bitwise, e.g. Public | Private is 3; Unknown (0) sets no bit, so
    /// BuildAccessTerm adds no access term.
    /// </summary>
    [Flags]
    public enum PortalItemAccess
    {
      Unknown = 0,
      Public = 1,
      Private = 2,
      Organization = 4,
      Shared = 8
    }

    public enum PortalItemGroupType
    {
      Any,
      LivingAtlas,
      MyFavorites,
      AllItemsInGroups,
      EsriMaps
    }

    public enum PortalItemOwner
    {
      Any,
      Self,
      Esri
    }

    /// <summary>
    /// BuildItemTypeTerm checks only the three service bits; with Any (0) none is set and the term
    /// becomes "type:()".
    /// </summary>
    [Flags]
    public enum PortalItemType
    {
      Any = 0,
      MapService = 1,
      ImageService = 2,
      FeatureService = 4,
      CadItem = 8
    }

    /// <summary>
    /// Supplies the group, user name, favorites and organization ids read by the term builders;
    /// fixed at construction.
    /// </summary>
    private readonly AfcPortal _portal;

    /// <summary>
    /// A null source leaves every setting at its default and the portal null.
    /// </summary>
    public PortalSearchOptions(PortalSearchOptions other)
    {
      if (other == null)
        return;
      _portal = other._portal;
      this.Envelope = other.Envelope;
      this.ItemType = other.ItemType;
      this.ItemOwner = other.ItemOwner;
      this.SortOrder = other.SortOrder;
      this.SortField = other.SortField;
      this.SearchString = other.SearchString;
      this.GroupId = other.GroupId;
      this.GroupType = other.GroupType;
      this.UseMyOrganization = other.UseMyOrganization;
      this.AccessType = other.AccessType;
      this.EsriMaps = other.EsriMaps;
    }

    /// <summary>
    /// Instances come only from Create or the copy constructor.
    /// </summary>
    private PortalSearchOptions(AfcPortal portal)
    {
      _portal = portal;
    }

    public PortalItemAccess AccessType { get; set; }
    public BoundingBox Envelope { get; set; }

    public string GroupId { get; set; }

    public PortalItemGroupType GroupType { get; set; }
    public PortalItemOwner ItemOwner { get; set; }
    public PortalItemType ItemType { get; set; }
    public string SearchString { get; set; }

    public string SortField { get; set; }

    public FieldSortOrder SortOrder { get; set; }

    public bool UseMyOrganization { get; set; }
    public bool EsriMaps { get; set; }

    public static PortalSearchOptions Create(AfcPortal portal)
    {
      return new PortalSearchOptions(portal);
    }

    internal PortalQueryParameters ToPortalQueryParameters()
    {
      var searchOptions = new PortalQueryParameters(BuildQueryString());
      if (this.Envelope != null)
      {
        // The BoundingBox is cast to a runtime Envelope and projected to WGS84 before it is used
        // as the search area.
        searchOptions.BoundingBox = (Esri.ArcGISRuntime.Geometry.Envelope)GeometryEngine.Project((Esri.ArcGISRuntime.Geometry.Envelope)Envelope, SpatialReferences.Wgs84);
        searchOptions.SortField = null; // not sure why but this must be null if bounding box is set
      }
      // The sort field is only set when no bounding box is present.
      if (this.Envelope == null)
        searchOptions.SortField = SortField;
      // Only the two named values map; any other value keeps the PortalQueryParameters default.
      switch (this.SortOrder)
      {
        case FieldSortOrder.Ascending:
          searchOptions.SortOrder = Esri.ArcGISRuntime.Portal.PortalQuerySortOrder.Ascending;
          break;
        case FieldSortOrder.Descending:
          searchOptions.SortOrder = Esri.ArcGISRuntime.Portal.PortalQuerySortOrder.Descending;
          break;
      }

      return searchOptions;
    }

    protected override IEnumerable<object> GetEqualityComponents()
    {
      yield return _portal;
      yield return Envelope;
      yield return ItemType;
      yield return ItemOwner;
      yield return SortOrder;
      yield return SortField;
      yield return SearchString;
      yield return GroupId;
      yield return GroupType;
      yield return UseMyOrganization;
      yield return AccessType;
      yield return EsriMaps;
    }

    private string BuildOmitTypeKeywordsTerm()
    {
      // When off, this drops items tagged both Map Service and Hosted Service, or tagged Elevation
      // 3D Layer; when on, it keeps only Hosted or Tiled items.
      if (!this.EsriMaps)
        return "typekeywords: (NOT ( (+\"Map Service\" +\"Hosted Service\") OR \"Elevation 3D Layer\")) ";
      else
        return "typekeywords:(\"Hosted\" OR \"Tiled\")";
    }

    private string BuildAccessTerm()
    {
      List<string> accessTerms = new List<string>();
      // Each set flag adds one keyword, e.g. Private | Public (3) gives "access: (private OR
      // public)".
      if (this.AccessType.HasFlag(PortalItemAccess.Private))
        accessTerms.Add("private");
      if (this.AccessType.HasFlag(PortalItemAccess.Organization))
        accessTerms.Add("org");
      if (this.AccessType.HasFlag(PortalItemAccess.Public))
        accessTerms.Add("public");
      if (this.AccessType.HasFlag(PortalItemAccess.Shared))
        accessTerms.Add("shared");
      if (accessTerms.Count == 0)
        return "";
      return "access: (" + string.Join(" OR ", accessTerms.ToArray()) + ")";
    }

    /// <summary>
    /// An explicit GroupId wins over GroupType; a portal group id that is missing falls through to
    /// an empty term.
    /// </summary>
    private string BuildGroupTerm()
    {
      //first look to see if groupId has been specified
      if (!string.IsNullOrEmpty(this.GroupId))
        return " group:(\"" + GroupId + "\")";

      //other wise, look for custom groups
      switch (GroupType)
      {
        case PortalItemGroupType.Any:
          break;
        case PortalItemGroupType.LivingAtlas:
          if (!string.IsNullOrEmpty(_portal.LivingAtlasGroupId))
            return "group:(\"" + _portal.LivingAtlasGroupId + "\")";
          break;
        case PortalItemGroupType.MyFavorites:
          if (!string.IsNullOrEmpty(_portal.User.FavoritesGroupId))
            return "group:(\"" + _portal.User.FavoritesGroupId + "\")";
          break;
        case PortalItemGroupType.AllItemsInGroups:
          // Ids "a" and "b" give group:("a" OR "b"); an empty list gives group:("").
          var groupIds = _portal.User.AllGroupIds;
          var allGroupIdsString = String.Join("\" OR \"", groupIds);
          return "group:(\"" + allGroupIdsString + "\")";
        case PortalItemGroupType.EsriMaps:
          var esriGroupId = "1d1f24e8556642f49448f1c88b5a571b";
          return "group:(\"" + esriGroupId + "\")";
      }

      return "";
    }

    private string BuildItemTypeTerm()
    {
      var itemTerms = new List<string>();
      // EsriMaps ignores ItemType and uses a fixed set of service types.
      if (!this.EsriMaps)
      {
        if (this.ItemType.HasFlag(PortalItemType.ImageService))
          itemTerms.Add(" (\"Image Service\")");
        if (this.ItemType.HasFlag(PortalItemType.MapService))
          itemTerms.Add(" (\"Map Service\" NOT \"Web Map\" NOT \"Web Mapping Application\")");
        if (this.ItemType.HasFlag(PortalItemType.FeatureService))
          itemTerms.Add(" (\"Feature Service\")");
      }
      else
      {
        itemTerms.Add(" (\"WMTS\" OR \"Map Service\" OR \"Vector Tile Service\")");
      }

      // E.g. ImageService | FeatureService gives type:( ("Image Service") OR ("Feature Service")).
      return "type:(" + string.Join(" OR ", itemTerms.ToArray()) + ")";
    }

    private string BuildOrganizationTerm()
    {
      if (!this.UseMyOrganization)
        return "";
      // With no organization id on the user, no term is added even when UseMyOrganization is set.
      var orgId = _portal.User.OrganizationId;
      if (!string.IsNullOrEmpty(orgId))
        return "orgid:(\"" + orgId + "\")";
      return "";
    }

    private string BuildOwnerTerm()
    {
      if (ItemOwner == PortalItemOwner.Any)
        return "";

      if (ItemOwner == PortalItemOwner.Esri)
        return "owner:(esri)";

      // Self searches by the signed-in user name; with no name, no owner filter is applied.
      var user = _portal.User.UserName;
      if (!string.IsNullOrEmpty(user))
        return "owner:(" + user + ")";
      return "";
    }

    private string BuildQueryString()
    {
      // Terms are joined with single spaces whether or not they are empty, and the user's search
      // string comes last unchanged.
      return BuildItemTypeTerm() + " " + BuildOmitTypeKeywordsTerm()+ " " + BuildGroupTerm() + " " + BuildOwnerTerm() + " " + BuildOrganizationTerm() + " " + BuildAccessTerm() + " " + this.SearchString;
    }
  }
}
