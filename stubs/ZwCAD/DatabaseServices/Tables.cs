// Stand-in for the CAD host's symbol tables, dictionaries, records and annotation scale contexts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ZwSoft.ZwCAD.Colors;

namespace ZwSoft.ZwCAD.DatabaseServices
{
    public enum DxfCode
    {
        Text = 1,
    }

    public enum LineWeight
    {
        LineWeight015 = 15,
    }

    public enum UnitsValue
    {
        Undefined = 0,
    }

    public enum AnnotativeStates
    {
        NotApplicable,
        False,
        True,
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }

        public object Value { get; }
    }

    public class ResultBuffer : List<TypedValue>, IDisposable
    {
        public TypedValue[] AsArray() => ToArray();

        /// <summary>
        /// The body is empty, while the host's ResultBuffer frees its native memory here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ObjectIdCollection : List<ObjectId>
    {
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }

        public override string ToString() => string.Join(", ", Data.Select(v => "\"" + v.Value + "\""));
    }

    public class DBDictionary : DBObject, IEnumerable<KeyValuePair<string, ObjectId>>
    {
        private readonly Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>();

        public bool Contains(string name) => entries.ContainsKey(name);

        public ObjectId GetAt(string name) => entries[name];

        public ObjectId SetAt(string name, DBObject value)
        {
            entries.TryGetValue(name, out var previous);
            var id = Adopt(value, () =>
            {
                if (previous.IsNull)
                {
                    entries.Remove(name);
                }
                else
                {
                    entries[name] = previous;
                }
            });
            entries[name] = id;
            return id;
        }

        public IEnumerator<KeyValuePair<string, ObjectId>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly Dictionary<string, ObjectId> records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public ObjectId this[string name] => records[name];

        public bool Has(string name) => records.ContainsKey(name);

        public ObjectId Add(SymbolTableRecord record)
        {
            var id = Adopt(record, () => records.Remove(record.Name));
            records.Add(record.Name, id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => records.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable
    {
    }

    public class LayerTable : SymbolTable
    {
    }

    public class TextStyleTable : SymbolTable
    {
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";

        private readonly List<ObjectId> entities = new List<ObjectId>();

        public string Comments { get; set; }

        public UnitsValue Units { get; set; }

        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;

        public bool HasAttributeDefinitions => entities.Any(id => Find(id) is AttributeDefinition);

        public ObjectId AppendEntity(Entity entity)
        {
            if (entity.LayerId.IsNull)
            {
                entity.LayerId = Database.Clayer;
            }
            var id = Adopt(entity, () => entities.Remove(entity.Id));
            entities.Add(id);
            return id;
        }

        /// <summary>
        /// Both arguments are ignored. The result holds only references that insert this record
        /// directly, so references nested in other blocks are missing even when directOnly is
        /// false, unlike the host.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var references = new ObjectIdCollection();
            references.AddRange(Database.Objects.Values.OfType<BlockReference>().Where(r => r.BlockTableRecord == Id).Select(r => r.Id));
            return references;
        }

        public IEnumerator<ObjectId> GetEnumerator() => entities.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; }

        public LineWeight LineWeight { get; set; }

        public bool IsFrozen { get; set; }

        public bool IsLocked { get; set; }

        public override string ToString() => $"color {Color} lineweight {(int)LineWeight}" + (IsFrozen ? " frozen" : "") + (IsLocked ? " locked" : "");
    }

    public struct FontDescriptor
    {
        /// <summary>
        /// The character set and the pitch and family are dropped, unlike the host's descriptor,
        /// which keeps them.
        /// </summary>
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeFace;
            Bold = bold;
            Italic = italic;
        }

        public string TypeFace { get; }

        public bool Bold { get; }

        public bool Italic { get; }
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public double TextSize { get; set; }

        public FontDescriptor Font { get; set; }

        public double XScale { get; set; }

        public double ObliquingAngle { get; set; }

        public override string ToString() =>
            $"height {TextSize} font {Font.TypeFace}" + (Font.Bold ? " bold" : "") + (Font.Italic ? " italic" : "") + $" width {XScale} oblique {ObliquingAngle}";
    }

    public class TableStyle : DBObject
    {
        public string Name { get; set; }
    }

    public class ObjectContext
    {
        internal ObjectContext(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ObjectContextCollection
    {
        /// <summary>
        /// This is fixed at "1:1", while the host reports the drawing's current annotation scale,
        /// which can change.
        /// </summary>
        public ObjectContext CurrentContext { get; } = new ObjectContext("1:1");
    }

    public class ObjectContextManager
    {
        private readonly ObjectContextCollection annotationScales = new ObjectContextCollection();

        /// <summary>
        /// The drawing has one context collection, its annotation scales.
        /// </summary>
        public ObjectContextCollection GetContextCollection(string name)
        {
            return annotationScales;
        }
    }
}
