/*
 * An SVG image read from href, x and y. ImageFile keeps only the file name, and
 * ImageFilePathExists checks the disk on each read, giving false for a null path.
 */
using System.IO;
using System.Xml.Serialization;

namespace acad_bimtools.Cadastre.Objects
{
    public class SvgImage
    {
        /// <summary>
        /// The image file's path.
        /// </summary>
        [XmlAttribute("href")]
        public string ImageFilePath { get; set; }

        [XmlAttribute("x")]
        public double X { get; set; }

        [XmlAttribute("y")]
        public double Y { get; set; }

        public string ImageFile => System.IO.Path.GetFileName(ImageFilePath);

        public bool ImageFilePathExists => File.Exists(ImageFilePath);
    }
}
