using System;
using System.IO;
using System.Xml.Serialization;

namespace acad_bimtools.Common.Utils
{
    public static class XmlParser
    {
        /// <summary>
        /// Reads the file as T; null when it cannot be read or is not a T.
        /// </summary>
        public static T DeserializeElement<T>(string path) where T : class
        {
            try
            {
                using (var reader = new StreamReader(path))
                {
                    return new XmlSerializer(typeof(T)).Deserialize(reader) as T;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
