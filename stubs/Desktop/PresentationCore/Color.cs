// Stand-in for the desktop presentation core library on a machine whose runtime has none: the colour type that the layers hold.
namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };

        public static bool AreClose(Color color1, Color color2) =>
            color1.A == color2.A && color1.R == color2.R && color1.G == color2.G && color1.B == color2.B;
    }
}
