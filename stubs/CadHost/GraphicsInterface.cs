// Stand-in for the CAD host's .NET API: drawables, transient graphics and overrules; they hold what is set on them and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode { DirectShortTerm = 0, Highlight = 1, DirectTopmost = 2, Main = 3, Contrast = 4, Max = 5 }
    public enum TransparencyMode { TransparencyOff = 0, Transparency1Bit = 1, Transparency8Bit = 2 }

    public abstract class Drawable : RXObject
    {
        public virtual ObjectId Id => ObjectId.Null;
        public virtual bool IsPersistent => false;
        protected virtual int SubSetAttributes(DrawableTraits traits) => 0;
        protected virtual bool SubWorldDraw(WorldDraw wd) => true;
        protected virtual void SubViewportDraw(ViewportDraw vd) { }
    }

    public class DrawableTraits { }

    public class SubEntityTraits
    {
        public short Color { get; set; }
        public LineWeight LineWeight { get; set; }
        public ObjectId LayerId { get; set; }
        public Colors.Transparency Transparency { get; set; }
    }

    public class Geometry
    {
        public bool Polygon(Point3dCollection points) => true;
        public bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker) => true;
        public bool Image(ImageBGRA32 image, Point3d position, Vector3d u, Vector3d v, TransparencyMode mode) => true;
    }

    public class WorldDraw
    {
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
        public Geometry Geometry { get; } = new Geometry();
    }

    public class ViewportDraw
    {
        public ObjectId ViewportObjectId { get; set; }
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
        public Geometry Geometry { get; } = new Geometry();
    }

    public class ImageBGRA32 : DisposableWrapper
    {
        public ImageBGRA32(uint width, uint height, IntPtr data) { Width = width; Height = height; Data = data; }
        public uint Width { get; }
        public uint Height { get; }
        public IntPtr Data { get; }
    }

    /// <summary>The transient graphics shown, by drawing mode; nothing is drawn.</summary>
    public class TransientManager : DisposableWrapper
    {
        private readonly List<(Drawable drawable, TransientDrawingMode mode, int sub)> transients = new List<(Drawable, TransientDrawingMode, int)>();
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();
        /// <summary>
        /// The viewport numbers are ignored in this stub, so a transient is kept without regard to
        /// viewports. The host shows a transient only in the viewports listed, or in all of them
        /// when the collection is empty.
        /// </summary>
        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (transients.Any(t => t.drawable == drawable)) return false;
            transients.Add((drawable, mode, subDrawingMode)); return true;
        }
        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => transients.RemoveAll(t => t.drawable == drawable) > 0;
        public bool EraseTransients(TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) => transients.RemoveAll(t => t.mode == mode && t.sub == subDrawingMode) > 0;
        /// <summary>The first sub drawing mode from the one asked for that no transient of the mode uses.</summary>
        public int GetFreeSubDrawingMode(TransientDrawingMode mode, IntegerCollection viewportNumbers, ref int subDrawingMode)
        {
            int sub = subDrawingMode;
            while (transients.Any(t => t.mode == mode && t.sub == sub)) sub++;
            return subDrawingMode = sub;
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public abstract class Transient : GraphicsInterface.Drawable { }
}

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Overrules are kept by class; the stand-in calls none of them.</summary>
    public abstract class Overrule : RXObject
    {
        private static readonly List<(RXClass cls, Overrule overrule)> registered = new List<(RXClass, Overrule)>();
        public static bool Overruling { get; set; }
        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtHead) { if (addAtHead) registered.Insert(0, (targetClass, overrule)); else registered.Add((targetClass, overrule)); }
        public static void RemoveOverrule(RXClass targetClass, Overrule overrule) => registered.Remove((targetClass, overrule));
        public virtual bool IsApplicable(RXObject overruledSubject) => true;
        private bool customFilter;
        /// <summary>Makes the host ask IsApplicable before it calls the overrule.</summary>
        protected void SetCustomFilter() => customFilter = true;
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ObjectOverrule : Runtime.Overrule
    {
        public virtual void Open(DBObject dbObject, OpenMode mode) { }
        public virtual void Close(DBObject dbObject) { }
    }
}
