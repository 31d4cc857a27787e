/*
 * Builds the matrices that convert between a view's display coordinates and world coordinates from
 * its direction, target and twist; each method reverses the other's steps in the opposite order.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities;

/// <summary>
/// Represents extension methods for the View Table Record
/// </summary>
public static class ViewTableRecordExtension
{
   public static Matrix3d DcsToWcs(this ViewTableRecord view)
   {
      // Applied right to left, it maps onto the view plane, moves to the target, then removes the
      // twist.
      return Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) *
             Matrix3d.Displacement(view.Target - Point3d.Origin) *
             Matrix3d.PlaneToWorld(view.ViewDirection);
   }

   public static Matrix3d WcsToDcs(this ViewTableRecord view)
   {
      return Matrix3d.WorldToPlane(view.ViewDirection) *
             Matrix3d.Displacement(Point3d.Origin - view.Target) *
             Matrix3d.Rotation(view.ViewTwist, view.ViewDirection, view.Target);
   }
}
