/*
 * Supplies the portal item actions as delegates: adding an item as a layer, opening its portal
 * page in the system browser, toggling its favorite state and importing a feature service schema
 * into the active document. Both favorite toggles share one helper. The helper skips the call when
 * the item already has the wanted state, and otherwise polls the portal to confirm the change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Maps;
using ArcGISForCad.Common;
using ArcGISForCad.Portal;
using static ArcGISForAutoCAD.Common.Active;

namespace ArcGISForAutoCAD.Portals
{
    internal class AfaPortalItemService : IAfcPortalItemService
    {
        #region Properties

        public static AfaPortalItemService Instance =>
            new Lazy<AfaPortalItemService>(LazyThreadSafetyMode.ExecutionAndPublication).Value;

        public Func<AfcPortalItem, Task<bool>> AddItem =>
            async x => await AddDataCommands.AddLayerActionByItem(x);

        public Action<AfcPortalItem> Navigate => x => SystemProcess.Start(x.PortalItemUrl.AbsoluteUri);

        public Func<AfcPortalItem, AfcPortalUser, Task<bool>> AddToFavorites =>
            (x, y) => _toggleFavorites(x, y, true);

        public Func<AfcPortalItem, AfcPortalUser, Task<bool>> RemoveFromFavorites =>
            (x, y) => _toggleFavorites(x, y, false);

        public Func<AfcPortalItem, Task> ImportSchema => _importSchema;

        #endregion Properties

        #region

        private static async Task<bool> _toggleFavorites(AfcPortalItem item, AfcPortalUser user, bool expected) =>
            await RetryFavoriteItemAsync(expected ? user.AddItemAsFavoriteAsync : user.RemoveItemAsFavoriteAsync, user, item, expected);

        /// <summary>
        /// Returns true at once when the cached IsFavorite already matches the wanted state.
        /// Otherwise it runs the add or remove call, then polls up to three times, one second
        /// apart, and returns the last polled state. For example, an add confirmed on the second
        /// poll returns true after about two seconds.
        /// </summary>
        private static async Task<bool> RetryFavoriteItemAsync(Func<AfcPortalItem, Task> func, AfcPortalUser user, AfcPortalItem item, bool expected)
        {
            var result = item.IsFavorite;
            if (result == expected)
            {
                return true;
            }

            await func(item);

            for (int tries = 0; ; ++tries)
            {
                await Task.Delay(1000);
                result = await AfcPortalItem.GetIsFavoriteForUserAsync(item, user);
                if (tries == 2 || result == expected)
                {
                    break;
                }
            }

            return result;
        }

        private async Task _importSchema(AfcPortalItem item)
        {
            // Items that are not feature services return without importing anything.
            if (!item.IsFeatureService)
            {
                return;
            }

            await AfaDoc.ImportSchema(item, null);
        }

        #endregion
    }
}
