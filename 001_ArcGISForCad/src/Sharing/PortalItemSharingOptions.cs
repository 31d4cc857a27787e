using System.Collections.Generic;
using ArcGISForCad.Portal;

namespace ArcGISForCad.Sharing
{
    /// <summary>
    ///     The PortalItemSharingOptions holds a parameter collection detailing sharing constraints
    ///     for the item to be created.  This object is expected in most all of the PortalItemProvider
    ///     methods that create portal items - folders, feature services, groups, etc.
    /// </summary>
    public class PortalItemSharingOptions
    {
        private static PortalItemSharingOptions _default;
        /// <summary>
        /// Lazily shared and mutable, so a change to Default is seen by every caller that uses it.
        /// </summary>
        public static PortalItemSharingOptions Default => _default ?? (_default = new PortalItemSharingOptions());

        /// <summary>
        ///     default value is 'true'
        /// </summary>
        public bool ShareWithOrganization { get; set; } = true;

        /// <summary>
        ///     default value is 'false'
        /// </summary>
        public bool ShareWithEveryone { get; set; }

        /// <summary>
        ///     default value is 'null'
        /// </summary>
        public IReadOnlyList<AfcPortalGroup> ShareWithGroups { get; set; }

        /// <summary>
        ///     default value is 'null'
        /// </summary>
        public AfcPortal Portal { get; set; }

        /// <summary>
        ///     default value is 'null'
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     default value is 'null' which is a legitimate sharing option
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        ///     default value is 'null' which is a legitimate sharing option
        /// </summary>
        public string CopyrightText { get; set; }

        public string Folder { get; set; }

        public string FolderId { get; set; }

        /// <summary>
        /// Null unless set; callers must handle a missing tag list.
        /// </summary>
        public List<string> Tags { get; set; }
    }
}
