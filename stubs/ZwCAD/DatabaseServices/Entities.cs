// Stand-in for the CAD host's drawable entities, with the geometry the plug-in reads and LIST prints.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.Geometry;

namespace ZwSoft.ZwCAD.DatabaseServices
{
    public enum AttachmentPoint
    {
        BaseLeft,
        BaseCenter,
        BaseRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        TopLeft,
        TopCenter,
        TopRight,
    }

    public class Entity : DBObject
    {
        private readonly List<ObjectContext> contexts = new List<ObjectContext>();

        public ObjectId LayerId { get; set; }

        public string Layer => (Find(LayerId) as LayerTableRecord)?.Name;

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public bool Visible { get; set; } = true;

        internal IEnumerable<string> Contexts => contexts.Select(c => c.Name);

        /// <summary>
        /// Only the layer is set here, while the host also applies the database's current color,
        /// linetype, linetype scale and lineweight.
        /// </summary>
        public void SetDatabaseDefaults(Database db) => LayerId = db.Clayer;

        public void AddContext(ObjectContext context) => contexts.Add(context);

        /// <summary>
        /// The base body does nothing, and Line, Circle, Polyline and DBText do not override it, so
        /// transforming them leaves their geometry unchanged, unlike the host, which moves, rotates
        /// and scales every entity type.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform)
        {
        }
    }

    public class Polyline : Entity
    {
        private readonly List<Point2d> vertices = new List<Point2d>();

        public bool Closed { get; set; }

        public int NumberOfVertices => vertices.Count;

        public double Area
        {
            get
            {
                double twice = 0;
                for (var i = 0; i < vertices.Count; i++)
                {
                    var next = vertices[(i + 1) % vertices.Count];
                    twice += vertices[i].X * next.Y - next.X * vertices[i].Y;
                }
                return Math.Abs(twice) / 2;
            }
        }

        /// <summary>
        /// The bulge and both widths are dropped and only the point is kept, unlike the host, which
        /// stores them per vertex, so Area here counts straight segments only.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) => vertices.Insert(index, point);

        public void SetPointAt(int index, Point2d point) => vertices[index] = point;

        public override string ToString() =>
            (Closed ? "closed" : "open") + $", color {Color}, area {Area:0.##}, vertices " + string.Join(" ", vertices);
    }

    public class Line : Entity
    {
        public Point3d StartPoint { get; set; }

        public Point3d EndPoint { get; set; }

        public override string ToString() => $"from {StartPoint} to {EndPoint}";
    }

    public class Circle : Entity
    {
        public Point3d Center { get; set; }

        public double Radius { get; set; }

        public Vector3d Normal { get; set; }

        public override string ToString() => $"center {Center}, radius {Radius}";
    }

    public class DBText : Entity
    {
        public string TextString { get; set; }

        public ObjectId TextStyleId { get; set; }

        public double Height { get; set; }

        public double WidthFactor { get; set; } = 1;

        public Point3d Position { get; set; }

        public Point3d AlignmentPoint { get; set; }

        public AttachmentPoint Justify { get; set; }

        public bool IsDefaultAlignment => Justify == AttachmentPoint.BaseLeft;

        public double Rotation { get; set; }

        /// <summary>
        /// Without font metrics, an aligned text is placed at its alignment point.
        /// </summary>
        public void AdjustAlignment(Database db)
        {
            if (!IsDefaultAlignment)
            {
                Position = AlignmentPoint;
            }
        }

        public override string ToString() =>
            $"\"{TextString}\" at {Position}, height {Height}, justify {Justify}, rotation {Rotation:0.######}, style \"{(Find(TextStyleId) as TextStyleTableRecord)?.Name}\"";
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; }

        public string Prompt { get; set; }

        public bool Constant { get; set; }

        public bool Invisible { get; set; }

        public override string ToString() => $"{Tag} prompt \"{Prompt}\" default " + base.ToString() + (Invisible ? ", invisible" : "") + (Visible ? "" : ", hidden");
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; }

        public bool Invisible { get; set; }

        /// <summary>
        /// Only Position goes through the block transform: the height is not scaled, and the
        /// rotation and alignment point are not copied, while the host applies the whole transform
        /// to the attribute.
        /// </summary>
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d blockTransform)
        {
            Tag = definition.Tag;
            TextString = definition.TextString;
            Height = definition.Height;
            WidthFactor = definition.WidthFactor;
            Justify = definition.Justify;
            Invisible = definition.Invisible;
            Visible = definition.Visible;
            LayerId = definition.LayerId;
            TextStyleId = definition.TextStyleId;
            Position = definition.Position.TransformBy(blockTransform);
        }
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference owner;
        private readonly List<ObjectId> attributes = new List<ObjectId>();

        internal AttributeCollection(BlockReference owner)
        {
            this.owner = owner;
        }

        public int Count => attributes.Count;

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            var id = owner.Adopt(attribute, () => attributes.Remove(attribute.Id));
            attributes.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => attributes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        public Point3d Position { get; set; }

        public ObjectId BlockTableRecord { get; }

        public double Rotation { get; set; }

        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);

        public AttributeCollection AttributeCollection { get; }

        /// <summary>
        /// The scaling uses ScaleFactors.X for all three axes, so a block with unequal X, Y and Z
        /// scales is scaled uniformly here, unlike the host's BlockTransform.
        /// </summary>
        public Matrix3d BlockTransform =>
            Matrix3d.Displacement(new Vector3d(Position.X, Position.Y, Position.Z)) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, new Point3d())
            * Matrix3d.Scaling(ScaleFactors.X, new Point3d());

        public override void TransformBy(Matrix3d transform)
        {
            var xAxis = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(transform);
            Position = Position.TransformBy(transform);
            Rotation = Math.Atan2(xAxis.Y, xAxis.X);
            ScaleFactors = new Scale3d(ScaleFactors.X * xAxis.Length, ScaleFactors.Y * xAxis.Length, ScaleFactors.Z);
        }

        public override string ToString() =>
            $"\"{(Find(BlockTableRecord) as BlockTableRecord)?.Name}\" at {Position}, scale {ScaleFactors}, rotation {Rotation:0.######}"
            + (Contexts.Any() ? ", scales " + string.Join(" ", Contexts) : "") + (Visible ? "" : ", hidden");
    }
}
