using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace acad_bimtools.Cadastre.Objects
{
    public class Point
    {
        private static readonly Regex Number = new Regex(@"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?");

        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>
        /// The numbers of an SVG attribute, separated by spaces, commas or command letters.
        /// </summary>
        internal static double[] Numbers(string text)
        {
            return Number.Matches(text ?? "").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
