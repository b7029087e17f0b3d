/*
 * An SVG use element that places the symbol named by href at x, y, with the inherited transform.
 */
using System.Xml.Serialization;

namespace acad_bimtools.Cadastre.Objects
{
    public class Use : TransformedElement
    {
        /// <summary>
        /// The symbol as "#id".
        /// </summary>
        [XmlAttribute("href")]
        public string Href { get; set; }

        [XmlAttribute("x")]
        public double X { get; set; }

        [XmlAttribute("y")]
        public double Y { get; set; }

        public string GetSymbolId()
        {
            // Every leading # goes, e.g. #tree gives tree; a null href gives an empty id.
            return (Href ?? "").TrimStart('#');
        }

        public Point GetPosition()
        {
            return new Point { X = X, Y = Y };
        }
    }
}
