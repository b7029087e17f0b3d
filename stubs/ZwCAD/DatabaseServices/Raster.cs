// Stand-in for the CAD host's raster images: image definitions in the image dictionary and placed images.
using System;
using System.IO;
using ZwSoft.ZwCAD.Geometry;

namespace ZwSoft.ZwCAD.DatabaseServices
{
    public class RasterImageDef : DBObject
    {
        private const string DictionaryName = "ACAD_IMAGE_DICT";

        public string SourceFileName { get; set; }

        internal int Width { get; private set; }

        internal int Height { get; private set; }

        public static ObjectId GetImageDictionary(Database db)
        {
            var namedObjects = (DBDictionary)Find(db.NamedObjectsDictionaryId);
            return namedObjects.Contains(DictionaryName) ? namedObjects.GetAt(DictionaryName) : ObjectId.Null;
        }

        public static ObjectId CreateImageDictionary(Database db) => ((DBDictionary)Find(db.NamedObjectsDictionaryId)).SetAt(DictionaryName, new DBDictionary());

        /// <summary>
        /// Reads the pixel size from a PNG file's header; a missing or other file throws.
        /// </summary>
        public void Load()
        {
            var header = new byte[24];
            using (var file = File.OpenRead(SourceFileName))
            {
                if (file.Read(header, 0, 24) < 24 || header[1] != 'P' || header[2] != 'N' || header[3] != 'G')
                {
                    throw new InvalidDataException("eInvalidImage: " + SourceFileName);
                }
            }
            Width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
            Height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
        }

        public override string ToString() => $"\"{SourceFileName}\" {Width} x {Height} px";
    }

    public class RasterImage : Entity
    {
        public bool ImageTransparency { get; set; }

        public ObjectId ImageDefId { get; set; }

        public double ImageWidth => (Find(ImageDefId) as RasterImageDef)?.Width ?? 0;

        public double ImageHeight => (Find(ImageDefId) as RasterImageDef)?.Height ?? 0;

        public CoordinateSystem3d Orientation { get; set; }

        /// <summary>
        /// The body is empty, so nothing is switched on or off, unlike the host, which turns the
        /// reactors that keep placed images linked to their definitions on or off.
        /// </summary>
        public static void EnableReactors(bool enable)
        {
        }

        public void AssociateRasterDef(RasterImageDef definition) => ImageDefId = definition.Id;

        public override void TransformBy(Matrix3d transform) =>
            Orientation = new CoordinateSystem3d(Orientation.Origin.TransformBy(transform), Orientation.Xaxis.TransformBy(transform), Orientation.Yaxis.TransformBy(transform));

        public override string ToString() =>
            $"{Find(ImageDefId)}, origin {Orientation.Origin}, u {Orientation.Xaxis}, v {Orientation.Yaxis}" + (ImageTransparency ? ", transparent" : "");
    }
}
