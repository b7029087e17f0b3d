using System;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace acad_bimtools.Cadastre.Objects
{
    /// <summary>
    /// An SVG element with a transform attribute such as "translate(x y) rotate(deg) scale(s)".
    /// </summary>
    public abstract class TransformedElement
    {
        [XmlAttribute("transform")]
        public string Transform { get; set; }

        /// <summary>
        /// The rotation in radians, 0 without one.
        /// </summary>
        public double GetRotation()
        {
            var values = GetTransformValues("rotate");
            return values == null ? 0 : values[0] * Math.PI / 180;
        }

        protected double[] GetTransformValues(string name)
        {
            var match = Regex.Match(Transform ?? "", name + @"\(([^)]*)\)");
            return match.Success ? Point.Numbers(match.Groups[1].Value) : null;
        }
    }
}
