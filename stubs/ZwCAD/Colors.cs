// Stand-in for the CAD host's colours: true colours and colour-index colours.
namespace ZwSoft.ZwCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 192,
        ByBlock = 193,
        ByColor = 194,
        ByAci = 195,
    }

    public class Color
    {
        private Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            ColorMethod = method;
            ColorIndex = index;
            Red = red;
            Green = green;
            Blue = blue;
        }

        public ColorMethod ColorMethod { get; }

        public short ColorIndex { get; }

        public byte Red { get; }

        public byte Green { get; }

        public byte Blue { get; }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);

        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method, index, 0, 0, 0);

        public override string ToString()
        {
            switch (ColorMethod)
            {
                case ColorMethod.ByColor: return Red + "," + Green + "," + Blue;
                case ColorMethod.ByAci: return ColorIndex.ToString();
                default: return ColorMethod.ToString();
            }
        }
    }
}
