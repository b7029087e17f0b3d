/*
 * Holds one SVG text element read by XML serialization: its position, font size, horizontal and
 * vertical anchors, and text content. MapGenerator draws each label as text with matching height
 * and justification.
 */
using System.Xml.Serialization;

namespace acad_bimtools.Cadastre.Objects
{
    public class Label : TransformedElement
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("x")]
        public double X { get; set; }

        [XmlAttribute("y")]
        public double Y { get; set; }

        [XmlAttribute("font-size")]
        public double FontSize { get; set; }

        /// <summary>
        /// The text-anchor: start, middle or end.
        /// </summary>
        [XmlAttribute("text-anchor")]
        public string HorizontalAnchor { get; set; } = "start";

        /// <summary>
        /// The dominant-baseline: baseline, middle or hanging.
        /// </summary>
        [XmlAttribute("dominant-baseline")]
        public string VerticalAnchor { get; set; } = "baseline";

        /// <summary>
        /// The element's inner text; MapGenerator skips labels where it is null or empty.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }
}
