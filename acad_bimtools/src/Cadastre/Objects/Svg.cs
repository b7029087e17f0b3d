using System.Collections.Generic;
using System.Xml.Serialization;

namespace acad_bimtools.Cadastre.Objects
{
    [XmlRoot("svg", Namespace = "http://www.w3.org/2000/svg")]
    public class Svg
    {
        /// <summary>
        /// The unit factor; 0 when none is given.
        /// </summary>
        [XmlAttribute("units")]
        public double Units { get; set; }

        /// <summary>
        /// The point that becomes 0,0, as "x y".
        /// </summary>
        [XmlAttribute("origin")]
        public string Origin { get; set; }

        [XmlElement("g")]
        public List<Group> Groups { get; set; } = new List<Group>();

        public Point GetOrigin()
        {
            var values = Point.Numbers(Origin);
            return values.Length < 2 ? new Point() : new Point { X = values[0], Y = values[1] };
        }
    }
}
