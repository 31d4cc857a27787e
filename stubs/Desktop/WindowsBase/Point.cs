// Stand-in for the desktop base library on a machine whose runtime has none: the screen point that the CAD host's editor gives.
namespace System.Windows
{
    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}
