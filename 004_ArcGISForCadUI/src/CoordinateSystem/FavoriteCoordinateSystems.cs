/*
 * Thin static wrapper that adds, lists and removes favorite WKID values in the current session's
 * app settings; GetFavorites returns them as a new array.
 */
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.App;

namespace ArcGISForCad.UI.CoordinateSystem
{
    internal static class FavoriteCoordinateSystems
    {
        public static void AddWkid(int wkid)
        {
            AfcSession.CurrentSession.AppSettings.FavoriteWkid.Add(wkid);
        }
        public static int[] GetFavorites()
        {
            return AfcSession.CurrentSession.AppSettings.FavoriteWkid.ToArray();
        }
        public static void RemoveWkid(int wkid)
        {
            AfcSession.CurrentSession.AppSettings.FavoriteWkid.Remove(wkid);
        }
    }
}
