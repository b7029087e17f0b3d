/*
 * An SVG g element as XmlSerializer reads it, with layer, colour, line weight and text settings as
 * attributes and nested groups, paths, lines, texts, symbols, uses and images as child lists. The
 * lists start empty, so a child kind that is absent gives an empty list, not null. Translation and
 * scale are read from the inherited transform attribute.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace acad_bimtools.Cadastre.Objects
{
    public class Group : TransformedElement
    {
        [XmlAttribute("layer")]
        public string Layer { get; set; }

        /// <summary>
        /// The layer colour as "r,g,b".
        /// </summary>
        [XmlAttribute("color")]
        public string Color { get; set; }

        [XmlAttribute("lineweight")]
        public int LineWeight { get; set; }

        [XmlAttribute("textstyle")]
        public string TextStyle { get; set; }

        [XmlAttribute("font-size")]
        public double FontSize { get; set; }

        /// <summary>
        /// XmlSerializer accepts only true, false, 1 or 0 for these flags; any other text makes the
        /// read fail.
        /// </summary>
        [XmlAttribute("bold")]
        public bool IsBold { get; set; }

        [XmlAttribute("italic")]
        public bool IsItalic { get; set; }

        [XmlElement("g")]
        public List<Group> Groups { get; set; } = new List<Group>();

        [XmlElement("path")]
        public List<Path> Paths { get; set; } = new List<Path>();

        [XmlElement("line")]
        public List<Line> Lines { get; set; } = new List<Line>();

        [XmlElement("text")]
        public List<Label> Labels { get; set; } = new List<Label>();

        [XmlElement("symbol")]
        public List<Symbol> Symbols { get; set; } = new List<Symbol>();

        [XmlElement("use")]
        public List<Use> Uses { get; set; } = new List<Use>();

        [XmlElement("image")]
        public List<SvgImage> Images { get; set; } = new List<SvgImage>();

        /// <summary>
        /// The translation, or null without one.
        /// </summary>
        public Point GetTranslation()
        {
            var values = GetTransformValues("translate");
            // A lone value is x with y 0, e.g. translate(5) gives 5,0; values past the second are
            // ignored.
            return values == null ? null : new Point { X = values[0], Y = values.Length > 1 ? values[1] : 0 };
        }

        /// <summary>
        /// The scale, or null without one; "scale(s)" scales both axes by s.
        /// </summary>
        public Point GetScale()
        {
            var values = GetTransformValues("scale");
            // With two values each axis gets its own, e.g. scale(2 3) gives 2,3.
            return values == null ? null : new Point { X = values[0], Y = values.Length > 1 ? values[1] : values[0] };
        }
    }
}
