using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

// ReSharper disable once IdentifierTypo

namespace ArcGISForAutoCAD.Common.AutoCadUtilities;

/// <summary>
/// Extension methods for typed values
/// </summary>
public static class TypedValueExtensions
{
   /// <summary>
   /// Determines whether [is list start].
   /// </summary>
   public static bool IsListStart(this TypedValue typedValue)
   {
      return typedValue.TypeCode == (int)LispDataType.ListBegin;
   }

   /// <summary>
   /// Determines whether the specified typed value is point3d.
   /// </summary>
   public static bool IsPoint3d(this TypedValue typedValue)
   {
      return typedValue.Value is Point3d;
   }

   /// <summary>
   /// Determines whether [is text value].
   /// </summary>
   /// <param name="typedValue">The typed value.</param>
   /// <returns></returns>
   public static bool IsTextValue(this TypedValue typedValue)
   {
      return typedValue.Value is string;
   }

   /// <summary>
   /// Is it a Valid object ID of a database resident object?
   /// </summary>
   public static bool IsValidObjectId(this TypedValue typedValue)
   {
      if (typedValue.Value == null)
      {
         return false;
      }

      // A value that is not an ObjectId becomes ObjectId.Null, which is never good.
      return (typedValue.Value as ObjectId? ?? ObjectId.Null).IsGood();
   }
}
