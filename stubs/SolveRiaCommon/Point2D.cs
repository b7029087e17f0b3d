// Stand-in for the maker's shared library: a plain 2D point.
namespace SolveRia_Common_CS
{
    public struct Point2D
    {
        public double X { get; set; }

        public double Y { get; set; }
    }
}
