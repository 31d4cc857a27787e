/*
 * Defines three fixed branch version access kinds (Public 0, Protected 1, Private 2), picks one
 * from a name, and converts an instance to the runtime's VersionAccess value.
 */
using ArcGISForCad.Common;
using Esri.ArcGISRuntime.ArcGISServices;

namespace ArcGISForCad.Layers.FeatureLayers
{
    public sealed class BranchVersionAccessTypeEnum : Enumeration
    {
        public static readonly BranchVersionAccessTypeEnum Public =
            new BranchVersionAccessTypeEnum(0, "Public");

        public static readonly BranchVersionAccessTypeEnum Protected =
            new BranchVersionAccessTypeEnum(1, "Protected");

        public static readonly BranchVersionAccessTypeEnum Private =
            new BranchVersionAccessTypeEnum(2, "Private");

        private BranchVersionAccessTypeEnum(int value, string displayName) : base(value, displayName)
        {
        }

        /// <summary>
        /// Compares the name with the Protected display name and then the Public one; any other
        /// name, whether "Private" or unrecognized, falls through to Private.
        /// </summary>
        public static BranchVersionAccessTypeEnum Create(InsensitiveComparisonString name)
        {
            if (name.Equals(Protected.DisplayName))
                return Protected;

            if (name.Equals(Public.DisplayName))
                return Public;

            return Private;
        }

        internal VersionAccess ToVersionAccess()
        {
            if (Value == Public.Value)
                return VersionAccess.Public;

            if (Value == Protected.Value)
                return VersionAccess.Protected;

            if (Value == Private.Value)
                return VersionAccess.Private;

            // Reached only when Value matches none of the three instances, so an unmatched value
            // maps to Private, as an unmatched name does in Create.
            return VersionAccess.Private;
        }
    }
}
