using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace acad_bimtools.Cadastre.Objects
{
    public class Path
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        /// <summary>
        /// Absolute M, L and Z commands; each M starts a sub-path and Z closes it.
        /// </summary>
        [XmlAttribute("d")]
        public string Data { get; set; }

        [XmlAttribute("style")]
        public string Style { get; set; }

        public bool Closed => Regex.IsMatch(GetSubPathData().FirstOrDefault() ?? "", "[Zz]");

        /// <summary>
        /// The points of the first sub-path.
        /// </summary>
        public IEnumerable<Point> GetPoints()
        {
            var values = Point.Numbers(GetSubPathData().FirstOrDefault());
            for (var i = 0; i + 1 < values.Length; i += 2)
            {
                yield return new Point { X = values[i], Y = values[i + 1] };
            }
        }

        /// <summary>
        /// Every sub-path, the first included, as a path of its own with this path's id and style.
        /// </summary>
        public IEnumerable<Path> GetSubPaths()
        {
            return GetSubPathData().Select(data => new Path { Id = Id, Style = Style, Data = data });
        }

        private IEnumerable<string> GetSubPathData()
        {
            return Regex.Split(Data ?? "", "(?=[Mm])").Where(part => part.Trim().Length > 0);
        }
    }
}
