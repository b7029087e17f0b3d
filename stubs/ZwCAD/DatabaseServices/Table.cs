// Stand-in for the CAD host's tables and fields: rows, columns, cells, and field codes that read object properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ZwSoft.ZwCAD.Geometry;

namespace ZwSoft.ZwCAD.DatabaseServices
{
    public enum CellAlignment
    {
        MiddleLeft,
        MiddleCenter,
    }

    public enum UpdateDirection
    {
        SourceToData,
    }

    public enum UpdateOption
    {
        ForceFullSourceUpdate,
    }

    public class Cell
    {
        public string TextString { get; set; } = "";

        public CellAlignment Alignment { get; set; }

        public ObjectId TextStyleId { get; set; }
    }

    public class Row
    {
        internal List<Cell> Cells { get; } = new List<Cell>();

        public double Height { get; set; }

        public double TextHeight { get; set; }

        public bool IsMergeAllEnabled { get; set; }

        public CellAlignment Alignment { get; set; }
    }

    public class Column
    {
        public double Width { get; set; }
    }

    public class CellRange
    {
        private readonly List<Row> rows;

        internal CellRange(List<Row> rows)
        {
            this.rows = rows;
        }

        public Cell this[int row, int column] => rows[row].Cells[column];
    }

    public class Table : Entity
    {
        private readonly List<Row> rows = new List<Row>();
        private readonly List<Column> columns = new List<Column>();

        public Table()
        {
            Cells = new CellRange(rows);
        }

        public ObjectId TableStyle { get; set; }

        public Point3d Position { get; set; }

        public IReadOnlyList<Row> Rows => rows;

        public IReadOnlyList<Column> Columns => columns;

        public CellRange Cells { get; }

        public void InsertColumns(int index, double width, int count)
        {
            for (var i = 0; i < count; i++)
            {
                columns.Insert(index, new Column { Width = width });
                rows.ForEach(r => r.Cells.Insert(index, new Cell()));
            }
        }

        public void InsertRows(int index, double height, int count)
        {
            for (var i = 0; i < count; i++)
            {
                var row = new Row { Height = height };
                columns.ForEach(c => row.Cells.Add(new Cell()));
                rows.Insert(index, row);
            }
        }

        public void DeleteRows(int index, int count) => rows.RemoveRange(index, count);

        /// <summary>
        /// The table has no data link and nothing is rendered, so these have nothing to do.
        /// </summary>
        public void UpdateDataLink(UpdateDirection direction, UpdateOption option)
        {
        }

        public void GenerateLayout()
        {
        }

        public override string ToString()
        {
            var text = new StringBuilder($"at {Position}, style \"{(Find(TableStyle) as DatabaseServices.TableStyle)?.Name}\", {rows.Count} rows x {columns.Count} columns");
            for (var r = 0; r < rows.Count; r++)
            {
                for (var c = 0; c < columns.Count; c++)
                {
                    var cell = rows[r].Cells[c].TextString;
                    if (cell.Length > 0)
                    {
                        var field = new Field(cell);
                        field.Evaluate();
                        text.Append($"\n    cell [{r},{c}] \"{cell.Replace("\r", "\\r").Replace("\n", "\\n")}\"" + (field.GetStringValue() == cell ? "" : $" = {field.GetStringValue()}"));
                    }
                }
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// A field code such as %&lt;\AcObjProp Object(%&lt;\_ObjId 4096&gt;%).TextString&gt;%, evaluated
    /// to the named property of the object; a number is formatted by the code's %pr (precision),
    /// %ct8 (conversion factor) and %ps (prefix and suffix) parts.
    /// </summary>
    public class Field
    {
        /// <summary>
        /// Only object-property codes that point at an object id are replaced. Any other field code
        /// stays as literal text, while the host evaluates many kinds of field.
        /// </summary>
        private static readonly Regex ObjectProperty = new Regex(@"%<\\AcObjProp(?:\.[\d.]+)? Object\(%<\\_ObjId (\d+)>%\)\.(\w+)(?: \\f ""([^""]*)"")?>%");

        private readonly string code;
        private string value;

        public Field(string code)
        {
            this.code = code;
        }

        public void Evaluate() => value = ObjectProperty.Replace(code, m => Read(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value));

        public string GetStringValue() => value ?? code;

        private static string Read(string pointer, string property, string format)
        {
            var target = DBObject.Find(new ObjectId(new IntPtr(long.Parse(pointer))));
            var read = target?.GetType().GetProperty(property)?.GetValue(target);
            if (read is double number)
            {
                var factor = Regex.Match(format, @"%ct8\[([^\]]*)\]");
                var precision = Regex.Match(format, @"%pr(\d+)");
                var affixes = Regex.Match(format, @"%ps\[([^,\]]*),([^\]]*)\]");
                number *= factor.Success ? double.Parse(factor.Groups[1].Value, CultureInfo.InvariantCulture) : 1;
                var text = number.ToString("F" + (precision.Success ? precision.Groups[1].Value : "4"), CultureInfo.InvariantCulture);
                return affixes.Success ? affixes.Groups[1].Value + text + affixes.Groups[2].Value : text;
            }
            return read?.ToString() ?? "####";
        }
    }
}
