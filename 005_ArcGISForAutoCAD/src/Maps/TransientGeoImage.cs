/*
 * Draws a georeferenced bitmap as an AutoCAD transient. The constructor converts the bitmap once
 * into an unmanaged BGRA image, capping alpha at the given transparency. It also stores the image
 * extent as an insertion point, a width, a height and a closed outline. Each time the drawable is
 * drawn, SubWorldDraw draws the outline and stretches the image over the extent. The original
 * bitmap is kept for SaveImage, and Dispose frees the unmanaged pixel copy.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Image = System.Drawing.Image;

namespace ArcGISForAutoCAD.Maps;

public class TransientGeoImage : Transient
{
    private readonly double _geogHeight;
    private readonly double _geogWidth;
    private readonly ImageBGRA32 _img;
    private readonly Point3d _insertionPoint;
    private readonly Bitmap _originalImage;
    private readonly Point3dCollection _points;
    private readonly byte _transparency;
    private bool _isView3D;

    public TransientGeoImage(GeoImage geoImage, byte transparency)
    {
        ImageBGRA32 img = MakeAcadImage(geoImage.Image, transparency);

        _originalImage = geoImage.Image;
        _geogHeight = geoImage.Extents.Height;
        _geogWidth = geoImage.Extents.Width;
        _insertionPoint = new Point3d(geoImage.Extents.XMin, geoImage.Extents.YMin, 0);
        _img = img;
        _transparency = transparency;

        BoundingBox box = geoImage.Extents;
        // The five points trace the extent and end on the starting corner to close the ring. For
        // example, an extent of 0–10 by 0–5 gives (0,0), (0,5), (10,5), (10,0), (0,0).
        Point3dCollection points = [];
        points.Add(new Point3d(box.XMin, box.YMin, 0));
        points.Add(new Point3d(box.XMin, box.YMax, 0));
        points.Add(new Point3d(box.XMax, box.YMax, 0));
        points.Add(new Point3d(box.XMax, box.YMin, 0));
        points.Add(new Point3d(box.XMin, box.YMin, 0));
        _points = points;
    }

    public Point3d GetCurrentPosition(out double geogHeight, out double geogWidth)
    {
        geogHeight = _geogHeight;
        geogWidth = _geogWidth;
        return _insertionPoint;
    }

    /// <summary>
    /// Writes the kept bitmap as a PNG. Any exception is swallowed and reported as false.
    /// </summary>
    public bool SaveImage(string fileName)
    {
        try
        {
            _originalImage.Save(fileName, ImageFormat.Png);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Frees the unmanaged copy of the pixels that <see cref="MakeAcadImage"/> made.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        Marshal.FreeHGlobal(_img.Data);
        base.Dispose(disposing);
    }

    protected override int SubSetAttributes(DrawableTraits traits)
    {
        return 0;
    }

    protected override void SubViewportDraw(ViewportDraw vd)
    {
        ObjectId viewportId = vd.ViewportObjectId;
        _isView3D = viewportId.IsNull;
    }

    protected override bool SubWorldDraw(WorldDraw wd)
    {
        try
        {
            // The outline is drawn with line weight 0 and color index 7. The image's two axis
            // vectors are scaled by the extent width and height, so the bitmap spans the extent
            // from the insertion corner. The method returns the result of the Image call, and any
            // exception during drawing returns false.
            wd.SubEntityTraits.LineWeight = LineWeight.LineWeight000;
            wd.SubEntityTraits.Color = 7;
            wd.Geometry.Polygon(_points);
            return wd.Geometry.Image(_img, _insertionPoint, Vector3d.XAxis * _geogWidth, Vector3d.YAxis * _geogHeight, TransparencyMode.Transparency8Bit);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Generates <see cref="ImageBGRA32"/> from <see cref="Bitmap"/>
    /// </summary>
    private static unsafe ImageBGRA32 MakeAcadImage(Bitmap bmp, byte transparency)
    {
        // The bitmap is flipped vertically before copying and flipped back at the end, so the copy
        // holds the rows in reverse order while the caller's bitmap returns to its orientation.
        // Because the lock is ReadWrite, the alpha capping is written back into the caller's
        // bitmap, and SaveImage later saves that capped alpha.
        bmp.RotateFlip(RotateFlipType.RotateNoneFlipY);

        BitmapData bitmapData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, bmp.PixelFormat);
        // The format's bit size is divided by 8 to get bytes per pixel; a 32-bit format gives 4.
        int bytesPerPixel = Image.GetPixelFormatSize(bmp.PixelFormat) / 8;
        MakeImageTransparent(bitmapData, bytesPerPixel, transparency);

        //force a deep copy due to memory ownerwhip issue
        int width = bmp.Width;
        uint height = (uint)bmp.Height;
        // For example, a 256 by 256 bitmap at 4 bytes per pixel gives 262,144 bytes.
        long bufferSize = width * height * bytesPerPixel;
        // Unmanaged copy so the image data lives apart from the bitmap's locked buffer, which is
        // released at UnlockBits; Dispose frees it.
        IntPtr ptr = Marshal.AllocHGlobal((int)bufferSize);
        Buffer.MemoryCopy((void*)bitmapData.Scan0, (void*)ptr, bufferSize, bufferSize);

        // The image wraps the unmanaged copy, so it stays valid after UnlockBits releases the
        // locked buffer.
        var img = new ImageBGRA32((uint)width, height, ptr);
        bmp.UnlockBits(bitmapData);
        bmp.RotateFlip(RotateFlipType.RotateNoneFlipY);
        return img;
    }

    private static unsafe void MakeImageTransparent(BitmapData bitmapData, int bytesPerPixel, byte transparency)
    {
        // Each row starts at Scan0 plus y times Stride, and the rows are processed in parallel.
        // Every row touches its own bytes, so the parallel iterations never write the same memory.
        // In each pixel the byte at offset 3 is capped at transparency. For example, with
        // transparency 128 an alpha of 255 becomes 128, and an alpha of 40 stays 40.
        int heightInPixels = bitmapData.Height;
        int widthInBytes = bitmapData.Width * bytesPerPixel;
        var ptrFirstPixel = (byte*)bitmapData.Scan0;

        //using parallel for...
        // Add iterations to adjust transparency
        Parallel.For(0, heightInPixels, y =>
        {
            var ptr = (byte*)((long)ptrFirstPixel + y * bitmapData.Stride);
            for (var x = 0; x < widthInBytes; x += bytesPerPixel)
            {
                int newAlpha = ptr[x + 3];
                if (newAlpha > transparency)
                    newAlpha = transparency;

                ptr[x + 3] = (byte)newAlpha;
            }
        });
    }
}
