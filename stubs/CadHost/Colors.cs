// Stand-in for the CAD host's .NET API: colors and transparency.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, LayerOff = 198, LayerFrozen = 199, None = 200 }

    public sealed class Color
    {
        private Color(ColorMethod method, short index, byte r, byte g, byte b) { ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        internal bool IsByLayer => ColorMethod == ColorMethod.ByLayer || ColorMethod == ColorMethod.ByAci && ColorIndex == 256;
        internal bool IsByBlock => ColorMethod == ColorMethod.ByBlock || ColorMethod == ColorMethod.ByAci && ColorIndex == 0;
        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);
        public string ColorNameForDisplay => IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : ColorMethod == ColorMethod.ByAci ? ColorIndex.ToString(CultureInfo.InvariantCulture) : $"{Red},{Green},{Blue}";
        /// <summary>
        /// A ByLayer request gives ColorMethod ByAci with index 256 in this stub, unlike AutoCAD,
        /// which reports ColorMethod ByLayer.
        /// </summary>
        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method == ColorMethod.ByLayer ? ColorMethod.ByAci : method, method == ColorMethod.ByLayer ? (short)256 : method == ColorMethod.ByBlock ? (short)0 : index, 0, 0, 0);
        public static Color FromRgb(byte r, byte g, byte b) => new Color(ColorMethod.ByColor, -1, r, g, b);
        public override bool Equals(object o) => o is Color c && c.Encode() == Encode();
        public override int GetHashCode() => Encode().GetHashCode();
        public override string ToString() => ColorNameForDisplay;
        internal string Encode() => $"{ColorMethod}:{ColorIndex}:{Red}:{Green}:{Blue}";
        internal static Color Decode(string s)
        {
            var p = s.Split(':');
            return new Color(Enum.Parse<ColorMethod>(p[0]), short.Parse(p[1]), byte.Parse(p[2]), byte.Parse(p[3]), byte.Parse(p[4]));
        }
    }

    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }
        public byte Alpha { get; }
    }
}
