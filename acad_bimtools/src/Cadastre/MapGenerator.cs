/*
 * Reads an SVG file into a Svg object graph and draws it into a drawing's model space. Generate
 * runs two passes over the nested groups. PreprocessGroup places raster images, creates layers and
 * text styles, counts elements for the progress form and fills two dictionaries keyed by the
 * group's layer and text style names. ProcessGroup then reads those dictionaries to add polylines,
 * lines, texts, block definitions and block references inside one transaction. Every coordinate is
 * shifted by the SVG origin and multiplied by the unit factor, and parcel ids on two layers are
 * stored in each entity's extension dictionary under "parcel".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using acad_bimtools.Cadastre.Objects;
using acad_bimtools.Common;
using acad_bimtools.Common.Generator;
using acad_bimtools.Properties;
using SolveriaTools.Common;
using SolveRia_Common_CS;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using Circle = acad_bimtools.Cadastre.Objects.Circle;
using Group = acad_bimtools.Cadastre.Objects.Group;
using Line = acad_bimtools.Cadastre.Objects.Line;
using Path = acad_bimtools.Cadastre.Objects.Path;
using Point = acad_bimtools.Cadastre.Objects.Point;
using CadCircle = ZwSoft.ZwCAD.DatabaseServices.Circle;
using CadLine = ZwSoft.ZwCAD.DatabaseServices.Line;

namespace acad_bimtools.Cadastre
{
    public class MapGenerator : BaseGenerator
    {
        /// <summary>
        /// When set, Generate parses this path instead of the file named in the base class
        /// arguments, overwriting fileArgs.DownloadFile.
        /// </summary>
        public string SvgFromVfkFile { get; set; }

        /// <summary>
        /// Set to false only when the SVG fails to deserialize; ShowMessage zooms and reports only
        /// while it is true.
        /// </summary>
        private bool isGenerated = true;

        public MapGenerator(ExtractedFileArg fileArgs) : base(fileArgs)
        {
        }

        /// <summary>
        /// Stores value as the single text entry of an Xrecord named name in the entity's extension
        /// dictionary, creating the dictionary first if needed. The caller's transaction must be
        /// active, and it is not committed here. If an entry with that name already exists it is
        /// left unchanged, so a second call with a different value has no effect.
        /// </summary>
        public void AddExtensionDict(Transaction tx, string name, ObjectId entId, string value)
        {
            var dbObject = tx.GetObject(entId, OpenMode.ForRead);
            if (dbObject.ExtensionDictionary == ObjectId.Null)
            {
                // The object was opened for read, so it is upgraded to write only long enough to
                // create the dictionary and then downgraded again.
                dbObject.UpgradeOpen();
                dbObject.CreateExtensionDictionary();
                dbObject.DowngradeOpen();
            }

            var dict = tx.GetObject(dbObject.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;

            if (!dict.Contains(name))
            {
                using (var record = new Xrecord())
                {
                    // The dictionary is opened for write only when a new entry is really added.
                    dict.UpgradeOpen();
                    using (var buffer = new ResultBuffer())
                    {
                        buffer.Add(new TypedValue((int)DxfCode.Text, value));
                        record.Data = buffer;
                        dict.SetAt(name, record);
                        tx.AddNewlyCreatedDBObject(record, true);
                    }
                }
            }
        }

        /// <summary>
        /// Reads back a value written by AddExtensionDict. It locks the document, opens its own
        /// transaction and returns the first TypedValue of the named Xrecord whose type code equals
        /// dxfCode, for example DxfCode.Text for a parcel id. It returns null when the entity has
        /// no extension dictionary, no entry of that name or no matching code. The transaction is
        /// never committed, since nothing is changed.
        /// </summary>
        public object GetExtensionDict(Document doc, string name, ObjectId entId, DxfCode dxfCode)
        {
            object value = null;
            using (doc.LockDocument())
            {
                using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
                {
                    var dbObject = tx.GetObject(entId, OpenMode.ForRead);

                    if (dbObject.ExtensionDictionary != ObjectId.Null)
                    {
                        var dict = tx.GetObject(dbObject.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;

                        if (dict.Contains(name))
                        {
                            var id = dict.GetAt(name);
                            var record = tx.GetObject(id, OpenMode.ForRead) as Xrecord;
                            foreach (TypedValue rb in record.Data)
                                if (rb.TypeCode == (short)dxfCode)
                                {
                                    value = rb.Value;
                                    break;
                                }
                        }
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// A null deserialization marks the run as failed and returns before the drawing is
        /// touched. A null targetDoc parses the file but draws nothing, and the run still counts as
        /// generated. Preprocessing runs before the main transaction is started, and all entities
        /// from ProcessGroup are committed together at the end, so an exception while drawing
        /// leaves none of them in the drawing.
        /// </summary>
        public override void Generate(Document targetDoc, ProgressForm pf = null, Point2D transformPoint = new Point2D())
        {
            var settings = Settings.Default;

            if (SvgFromVfkFile != null)
            {
                fileArgs.DownloadFile = SvgFromVfkFile;
            }

            var svgObject = XmlParser.DeserializeElement<Svg>(fileArgs.DownloadFile);

            if (svgObject == null)
            {
                isGenerated = false;
                return;
            }

            if (targetDoc != null)
            {
                // The document's Units value multiplies every coordinate and size; zero is treated
                // as 1. Example: Units 1000 turns an SVG length of 2.5 into 2500 drawing units.
                double multiply = svgObject.Units;

                if (multiply == 0.0)
                {
                    multiply = 1.0;
                }

                Point svgOrigin = svgObject.GetOrigin();

                // Subtracting the transform point from the origin makes an SVG point at the origin
                // land at transformPoint times multiply. Example: origin (100, 200) and
                // transformPoint (10, 20) give origin (90, 180), so the SVG point (100, 200)
                // becomes (10, 20) × multiply. The shift is skipped when either origin coordinate
                // already equals the negated transform coordinate.
                if (svgOrigin.X != -transformPoint.X && svgOrigin.Y != -transformPoint.Y)
                {
                    svgOrigin.X -= transformPoint.X;
                    svgOrigin.Y -= transformPoint.Y;
                }

                // PreprocessGroup fills these and ProcessGroup reads them: layer name to layer id
                // and stroke color, and text style name to text style id. ProcessGroup indexes
                // them directly, so a name that preprocessing did not register throws
                // KeyNotFoundException.
                var layerDefinitions = new Dictionary<string, KeyValuePair<ObjectId, Color>>();
                var textStyleDefinitions = new Dictionary<string, ObjectId>();

                // Sum of paths, labels, symbols, uses and lines over all nested groups, used as
                // the progress maximum.
                var elementCount = 0;

                foreach (var group in svgObject.Groups)
                {
                    PreprocessGroup(group, svgOrigin, multiply, targetDoc, ref elementCount, layerDefinitions, textStyleDefinitions, settings);
                }

                pf?.SetMaximum(elementCount);

                if (pf != null)
                {
                    pf.Format = LocalizationManager.GetString("GenProgress");
                }

                using (var tx = targetDoc.Database.TransactionManager.StartTransaction())
                {
                    using (var bt = tx.GetObject(targetDoc.Database.BlockTableId,
                               OpenMode.ForRead) as BlockTable)
                    {
                        using (var modelSpace =
                               tx.GetObject(bt[BlockTableRecord.ModelSpace],
                                   OpenMode.ForWrite) as BlockTableRecord)
                        {
                            // Groups are drawn in document order. A use is inserted only if its
                            // block already exists when it is reached, so a symbol defined only in
                            // a later group is not available to an earlier use.
                            foreach (var group in svgObject.Groups)
                            {
                                ProcessGroup(group, svgOrigin, multiply, targetDoc, ref elementCount, layerDefinitions, textStyleDefinitions, settings, modelSpace, tx, bt, pf);
                            }

                            tx.Commit();
                        }
                    }
                }
            }

            isGenerated = true;
        }

        /// <summary>
        /// Draws one group and, recursively, its children in this order: child groups, paths,
        /// lines, labels, symbol definitions, uses. Because children come first, symbols defined in
        /// a child group are already blocks when the parent's uses are inserted. Without a layer
        /// name, the database's current layer and a null path color are used.
        /// </summary>
        private void ProcessGroup(Group group, Point svgOrigin, double multiply, Document targetDoc, ref int elementCount, Dictionary<string, KeyValuePair<ObjectId, Color>> layerDefinitions, Dictionary<string, ObjectId> textStyleDefinitions, Settings settings, BlockTableRecord modelSpace, Transaction tx, BlockTable bt, ProgressForm pf)
        {
            // Only these two layer names get parcel ids written to their polylines and texts.
            bool hasParcelId = group.Layer == "BT_text_parcel" || group.Layer == "BT_hranice_parcel";
            var currentLayer = targetDoc.Database.Clayer;
            Color color = null;

            if (!string.IsNullOrEmpty(group.Layer))
            {
                currentLayer = layerDefinitions[group.Layer].Key;
                color = layerDefinitions[group.Layer].Value;
            }

            var textStyleId = ObjectId.Null;

            if (!string.IsNullOrEmpty(group.TextStyle))
            {
                textStyleId = textStyleDefinitions[group.TextStyle];
            }


            foreach (var innerGroup in group.Groups)
            {
                // A child without a layer inherits the parent's layer. When that layer is
                // non-empty, PreprocessGroup has already registered it, so the lookup in the
                // recursive call succeeds. The change is written to the child group object itself.
                if (innerGroup.Layer == null)
                {
                    innerGroup.Layer = group.Layer;
                }

                ProcessGroup(innerGroup, svgOrigin, multiply, targetDoc, ref elementCount, layerDefinitions, textStyleDefinitions, settings, modelSpace, tx, bt, pf);
            }

            foreach (var path in group.Paths)
            {
                //check if subpath is same as this path then skip
                var pointsPath = path.GetPoints();
                // The path itself draws its first sub-path, closed when that sub-path contains Z.
                DrawPolyline(group, path, color, svgOrigin, multiply, currentLayer, modelSpace, tx, targetDoc, hasParcelId);
                // GetSubPaths also returns the first sub-path, so AreSame filters it out to avoid
                // drawing it twice. Example: data "M0 0 L1 0 L1 1 Z M5 5 L6 5 L6 6 Z" gives two
                // sub-paths. The first matches pointsPath and is skipped, and the second is drawn
                // as its own closed polyline with the same id and style. Any later sub-path with
                // exactly the first one's points is skipped too.
                var subPaths = path.GetSubPaths().ToList();
                if (subPaths.Count > 0)
                {
                    foreach (var subpath in subPaths)
                    {
                        var pointsSubpath = subpath.GetPoints();

                        if (!AreSame(pointsSubpath, pointsPath))
                        {
                            DrawPolyline(group, subpath, color, svgOrigin, multiply, currentLayer, modelSpace, tx, targetDoc, hasParcelId);
                        }
                    }
                }

                // One progress step per path, however many sub-paths it has.
                pf?.Increment(1);
            }

            foreach (var line in group.Lines)
            {
                // Lines go onto the group's layer with no color or parcel id and add no progress
                // step.
                using (var p = this.GetLine(line, svgOrigin, multiply, currentLayer))
                {
                    modelSpace.AppendEntity(p);
                    tx.AddNewlyCreatedDBObject(p, true);
                }
            }

            foreach (var svgLabel in group.Labels)
            {
                // A failure while building one label is written to the console and the loop moves
                // on, so one bad label does not stop the rest of the group.
                try
                {
                    if (!string.IsNullOrEmpty(svgLabel.Text))
                    {
                        var db = targetDoc.Database;
                        using (DBText proposedText = new DBText())
                        {
                            proposedText.SetDatabaseDefaults(db);
                            proposedText.TextString = svgLabel.Text;

                            // Without a group text style, the default style set by
                            // SetDatabaseDefaults stays.
                            if (textStyleId != ObjectId.Null)
                            {
                                proposedText.TextStyleId = textStyleId;
                            }

                            // Height is the label's font size times multiply. Example: font size
                            // 2.5 with multiply 1000 gives 2500.
                            proposedText.Height = svgLabel.FontSize * multiply;
                            proposedText.WidthFactor = settings.WidthFactor;
                            proposedText.LayerId = currentLayer;
                            proposedText.Position = new Point3d((svgLabel.X - svgOrigin.X) * multiply, (svgLabel.Y - svgOrigin.Y) * multiply, 0);
                            proposedText.Justify = GetAttachmentPoint(svgLabel);
                            // For any justification other than the default, the text is placed by
                            // its alignment point, so the same point is written there.
                            // AdjustAlignment then recomputes the text geometry for that
                            // justification.
                            if (!proposedText.IsDefaultAlignment)
                            {
                                proposedText.AlignmentPoint = new Point3d((svgLabel.X - svgOrigin.X) * multiply, (svgLabel.Y - svgOrigin.Y) * multiply, 0);
                            }
                            proposedText.Rotation = svgLabel.GetRotation();
                            proposedText.AdjustAlignment(db);
                            
                            var id = modelSpace.AppendEntity(proposedText);
                            tx.AddNewlyCreatedDBObject(proposedText, true);

                            // Texts on the parcel layers carry the label id, written once the text
                            // is in the database and the transaction.
                            if (hasParcelId && svgLabel.Id != null)
                            {
                                AddExtensionDict(tx, "parcel", id, svgLabel.Id.ToString());
                            }

                            pf?.Increment(1);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.StackTrace);
                }
            }

            //draw symbols
            var pt = new Point() { X = 0, Y = 0 };

            // Symbol geometry is stored at the block origin with scale 1. The BlockReference that
            // inserts it applies the origin shift and multiply instead.
            var symbolMultiply = 1d;

            foreach (var symbol in group.Symbols)
            {
                var blockId = ObjectId.Null;

                // A block of the same name already in the drawing is reused as it is, and its
                // geometry is not redefined, so a definition is created only once per name.
                if (bt.Has(symbol.Id))
                {
                    blockId = bt[symbol.Id];
                }
                else
                {
                    using (BlockTableRecord symbolBtr = new BlockTableRecord())
                    {
                        symbolBtr.Name = symbol.Id;
                        symbolBtr.Comments = symbol.Description;
                        symbolBtr.Units = UnitsValue.Undefined;

                        // The block table was opened for read, so it is upgraded before each new
                        // definition is added.
                        bt.UpgradeOpen();
                        bt.Add(symbolBtr);
                        tx.AddNewlyCreatedDBObject(symbolBtr, true);

                        if (symbol.Paths != null)
                        {
                            foreach (var path in symbol.Paths)
                            {
                                // Symbol paths are drawn open, whatever their data contains.
                                using (Polyline p = GetPolyline(path, pt, symbolMultiply, currentLayer, false))
                                {
                                    symbolBtr.AppendEntity(p);
                                    tx.AddNewlyCreatedDBObject(p, true);
                                }
                            }
                        }

                        if (symbol.Circles != null)
                        {
                            foreach (var svgCircle in symbol.Circles)
                            {
                                using (CadCircle circle = GetCircle(svgCircle, pt, symbolMultiply, currentLayer))
                                {
                                    symbolBtr.AppendEntity(circle);
                                    tx.AddNewlyCreatedDBObject(circle, true);
                                }
                            }
                        }

                        if (symbol.Lines != null)
                        {
                            foreach (var line in symbol.Lines)
                            {
                                using (CadLine l = this.GetLine(line, pt, symbolMultiply, currentLayer))
                                {
                                    symbolBtr.AppendEntity(l);
                                    tx.AddNewlyCreatedDBObject(l, true);
                                }
                            }
                        }
                    }
                }

                // One step is counted per symbol, whether or not a new block was created.
                pf?.Increment(1);
            }

            // Each use becomes a block reference at its transformed position, with its rotation
            // and a scale of multiply in X and Y. A use whose symbol id is not yet in the block
            // table is skipped but still counted for progress.
            foreach (var use in group.Uses)
            {
                if (bt.Has(use.GetSymbolId()))
                {
                    using (var br = new BlockReference(this.GetTransformedPoint3d(use.GetPosition(), svgOrigin, multiply),
                               bt[use.GetSymbolId()]))
                    {
                        br.LayerId = currentLayer;
                        br.Rotation = use.GetRotation();
                        br.ScaleFactors = new Scale3d(multiply, multiply, 1);
                        modelSpace.AppendEntity(br);
                        tx.AddNewlyCreatedDBObject(br, true);
                    }
                }
                pf?.Increment(1);
            }
        }

        /// <summary>
        /// First pass over one group and its children. It places the group's raster images, adds
        /// the group's element counts to elementCount, creates the group's layer and text style,
        /// and registers them under the group's own names. The first group to register a name wins.
        /// Later groups with the same name may call CreateLayer or CreateTextStyle again, but they
        /// do not replace the stored entry.
        /// </summary>
        private void PreprocessGroup(Group group, Point svgOrigin, double multiply, Document targetDoc, ref int elementCount, Dictionary<string, KeyValuePair<ObjectId, Color>> layerDefinitions, Dictionary<string, ObjectId> textStyleDefinitions, Settings settings)
        {           
            // Each image is inserted in its own transaction inside PlaceImage, before any vector
            // geometry is drawn. An image whose file path does not exist is skipped without a
            // message, and a failed insertion writes a message to the active document's editor.
            if (group.Images.Count > 0)
            {
                foreach (SvgImage svgImg in group.Images)
                {
                    if (svgImg.ImageFilePathExists)
                    {
                        if (!PlaceImage(svgImg, group, svgOrigin, multiply, targetDoc))
                        {
                            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nCannot insert orthomap image!");
                        }
                    }
                }
            }

            elementCount += group.Paths.Count;
            elementCount += group.Labels.Count;
            elementCount += group.Symbols.Count;
            elementCount += group.Uses.Count;
            elementCount += group.Lines.Count;

            //load defined layers - add only once
            var layer = ObjectId.Null;
            Color stroke = null;

            // The color is a comma-separated "r,g,b" string of decimal bytes. Example: "255,128,0"
            // gives Color.FromRgb(255, 128, 0). A part outside 0 to 255, or fewer than three
            // parts, throws here and out of Generate.
            if (!string.IsNullOrEmpty(group.Layer) && !string.IsNullOrEmpty(group.Color))
            {
                var rgbSplit = group.Color.Split(',');
                stroke = Color.FromRgb(Convert.ToByte(rgbSplit[0]), Convert.ToByte(rgbSplit[1]), Convert.ToByte(rgbSplit[2]));
                layer = CreateLayer(targetDoc, group.Layer, stroke, (ZwSoft.ZwCAD.DatabaseServices.LineWeight)group.LineWeight);
            }
            else
            {
                // A group with no layer name or no color is mapped to the current layer and a null
                // stroke.
                layer = targetDoc.Database.Clayer;
            }

            if (!string.IsNullOrEmpty(group.Layer) && !layerDefinitions.ContainsKey(group.Layer))
            {
                layerDefinitions.Add(group.Layer, new KeyValuePair<ObjectId, Color>(layer, stroke));
            }

            var textStyleId = ObjectId.Null;

            if (!string.IsNullOrEmpty(group.TextStyle))
            {
                string textStyleName = group.TextStyle;

                // The two factors 1000 and 1 get differently suffixed style names, each with its
                // own height. Example: style "T1" with multiply 1000 becomes "T1_mm" with height
                // FontSize × 1000, and any other factor keeps the bare name.
                if (multiply == 1000.0)
                {
                    textStyleName = group.TextStyle + "_mm";
                }

                if (multiply == 1.0)
                {
                    textStyleName = group.TextStyle + "_m";
                }

                textStyleId = styleManager.CreateTextStyle(targetDoc, textStyleName,
                    group.FontSize * multiply, settings.Font, group.IsBold, group.IsItalic, settings.WidthFactor);
            }

            // The key is the unsuffixed name, which is what ProcessGroup looks up.
            if (!string.IsNullOrEmpty(group.TextStyle) && !textStyleDefinitions.ContainsKey(group.TextStyle))
            {
                textStyleDefinitions.Add(group.TextStyle, textStyleId);
            }

            // Children are preprocessed after the parent and do not inherit its layer here; that
            // inheritance happens only in ProcessGroup.
            foreach (var innerGroup in group.Groups)
            {
                PreprocessGroup(innerGroup, svgOrigin, multiply, targetDoc, ref elementCount, layerDefinitions, textStyleDefinitions, settings);
            }
        }

        /// <summary>
        /// Returns true only when both sequences have the same number of points and each pair
        /// matches exactly in X and Y in the same order. Example: (0,0),(1,0) matches (0,0),(1,0)
        /// but not (1,0),(0,0). Two empty sequences count as the same.
        /// </summary>
        private bool AreSame(IEnumerable<Point> pointsSubpath, IEnumerable<Point> points)
        {
            var pathSubpointArray = pointsSubpath.ToArray();
            var pathpointArray = points.ToArray();

            if (pathSubpointArray.Length == pathpointArray.Length)
            {
                for (var j = 0; j < pathSubpointArray.Length; j++)
                {
                    if (pathSubpointArray[j].X != pathpointArray[j].X || pathSubpointArray[j].Y != pathpointArray[j].Y)
                    {
                        return false;
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a lightweight polyline with one vertex per point of the path's first sub-path,
        /// with zero bulge and width. Each vertex is shifted and scaled like every other
        /// coordinate. Callers dispose the result after appending it.
        /// </summary>
        private Polyline GetPolyline(Path path, Point svgOrigin, double multiply, ObjectId layerId, bool closed = true)
        {
            var polyline = new Polyline();
            var i = 0;
            foreach (var point in path.GetPoints())
            {
                polyline.AddVertexAt(i, GetTransformedPoint2d(point, svgOrigin, multiply), 0, 0, 0);
                i++;
            }

            polyline.Closed = closed;
            polyline.LayerId = layerId;
            return polyline;
        }

        /// <summary>
        /// The center is transformed, but the radius is copied unchanged from the SVG.
        /// </summary>
        private CadCircle GetCircle(Circle circle, Point svgOrigin, double multiply, ObjectId layerId)
        {
            var c = new CadCircle()
            {
                Center = this.GetTransformedPoint3d(circle.GetCenter(), svgOrigin, multiply),
                Radius = circle.R,
                Normal = new Vector3d(0, 0, 1)
            };
            c.LayerId = layerId;
            return c;
        }

        /// <summary>
        /// Both endpoints go through the same origin shift and scaling as polyline vertices.
        /// </summary>
        private CadLine GetLine(Line line, Point svgOrigin, double multiply, ObjectId layerId)
        {
            var l = new CadLine();
            l.StartPoint = this.GetTransformedPoint3d(line.GetPoint1(), svgOrigin, multiply);
            l.EndPoint = this.GetTransformedPoint3d(line.GetPoint2(), svgOrigin, multiply);
            l.LayerId = layerId;
            return l;
        }

        /// <summary>
        /// Draws one path or sub-path as a polyline. On the parcel layers it also stores the path
        /// id in the polyline's extension dictionary. The color argument is used when the new
        /// polyline's color is null; otherwise a stroke color parsed from the path style, if any,
        /// replaces it.
        /// </summary>
        private void DrawPolyline(Group group, Path path, Color clr, Point svgOrigin, double multiply, ObjectId layerId, BlockTableRecord modelSpace, Transaction tx, Document targetDoc, bool hasParcelId)
        {
            using (var poly = GetPolyline(path, svgOrigin, multiply, layerId, path.Closed))
            {
                Color styleColor = GetColorFromStyle(path.Style);

                if (poly.Color == null)
                {
                    poly.Color = clr;
                }
                else if (styleColor != null)
                {
                    poly.Color = styleColor;
                }

                var id = modelSpace.AppendEntity(poly);
                tx.AddNewlyCreatedDBObject(poly, true);

                if (hasParcelId && path.Id != null)
                {
                    AddExtensionDict(tx, "parcel", id, path.Id.ToString());
                }
            }
        }

        /// <summary>
        /// Finds the first declaration named exactly "stroke", ignoring case and surrounding
        /// spaces, and reads the six hex digits after '#' as red, green and blue. Example:
        /// "fill:none;stroke:#ff8000" gives (255, 128, 0), while "stroke-width:2" does not match. A
        /// null style, a stroke without '#', fewer than six digits or no stroke entry all yield
        /// null. A pair that is not hex reads as 0.
        /// </summary>
        private Color GetColorFromStyle(string style)
        {
            try
            {
                var styles = style.Split(';');

                foreach (var styleString in styles)
                {
                    if (styleString.Split(':')[0].Trim().Equals("stroke", System.StringComparison.OrdinalIgnoreCase))
                    {
                        var colors = styleString.Split('#');

                        var r = 0;
                        var g = 0;
                        var b = 0;

                        int.TryParse(colors[1].Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r);
                        int.TryParse(colors[1].Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g);
                        int.TryParse(colors[1].Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b);

                        return Color.FromRgb((byte)r, (byte)g, (byte)b);
                    }
                }
            }
            catch (Exception e)
            {

            }

            return null;
        }

        /// <summary>
        /// Shifts a point so the SVG origin becomes 0,0, then multiplies by the unit factor.
        /// Example: point (105, 210), origin (100, 200) and multiply 1000 give (5000, 10000).
        /// </summary>
        private Point2d GetTransformedPoint2d(Point pCoord, Point svgOrigin, double multiply)
        {
            return new Point2d((pCoord.X - svgOrigin.X) * multiply, (pCoord.Y - svgOrigin.Y) * multiply);
        }

        /// <summary>
        /// Same transform as GetTransformedPoint2d, with Z fixed at 0.
        /// </summary>
        private Point3d GetTransformedPoint3d(Point pCoord, Point svgOrigin, double multiply)
        {
            return new Point3d((pCoord.X - svgOrigin.X) * multiply, (pCoord.Y - svgOrigin.Y) * multiply, 0);
        }

        /// <summary>
        /// Runs only after a successful parse: it sends a zoom command string to the document and
        /// prints the localized completion message.
        /// </summary>
        public override void ShowMessage(Document targetDoc)
        {
            if (this.isGenerated)
            {
                targetDoc.SendStringToExecute("_zoom m ", true, false, false);
                targetDoc.Editor.WriteMessage("\n" + LocalizationManager.GetString("MsgCadastreDone") + "\n");
            }
        }

        /// <summary>
        /// Joins the text-anchor and dominant-baseline values into one key. Start, middle and end
        /// choose left, center and right; baseline, middle and hanging choose bottom, middle and
        /// top. The defaults "start" and "baseline", and any unknown or differently cased pair,
        /// give BottomLeft.
        /// </summary>
        private AttachmentPoint GetAttachmentPoint(Label label)
        {
            switch (label.HorizontalAnchor + label.VerticalAnchor)
            {
                case "startbaseline":
                    return AttachmentPoint.BottomLeft;
                case "middlebaseline":
                    return AttachmentPoint.BottomCenter;
                case "endbaseline":
                    return AttachmentPoint.BottomRight;
                case "startmiddle":
                    return AttachmentPoint.MiddleLeft;
                case "middlemiddle":
                    return AttachmentPoint.MiddleCenter;
                case "endmiddle":
                    return AttachmentPoint.MiddleRight;
                case "starthanging":
                    return AttachmentPoint.TopLeft;
                case "middlehanging":
                    return AttachmentPoint.TopCenter;
                case "endhanging":
                    return AttachmentPoint.TopRight;
                default:
                    return AttachmentPoint.BottomLeft;
            }
        }

        /// <summary>
        /// Inserts a group's raster image into model space in its own transaction and returns
        /// whether it was added. When the drawing's name does not start with "Drawing", the image
        /// file is first moved into the drawing's folder and referenced by a relative path; errors
        /// in that step are ignored. It returns false when no file exists at the target path or the
        /// image cannot be loaded.
        /// </summary>
        protected bool PlaceImage(SvgImage image, Group group, Point origin, double multiply, Document targetDoc)
        {
            var imageFile = image.ImageFilePath;
            var imageName = image.ImageFile;
            var targetImageFile = imageFile;
            try
            {                
                var fi = new FileInfo(targetDoc.Name);
                var dir = fi.Directory.ToString();
                if (!targetDoc.Name.StartsWith("Drawing"))
                {
                    targetImageFile = dir + "\\" + imageName;
                    File.Move(imageFile, targetImageFile);
                    imageFile = ".\\" + imageName;
                }
            }
            catch { }
            // When no move was attempted, the target path is still the source path.
            if (!File.Exists(targetImageFile))
            {
                return false;
            }
            // A missing group translation or scale defaults to no shift and a factor of 1.
            var translation = group.GetTranslation();

            if (translation == null)
            {
                translation = new Point();
            }

            var rotation = group.GetRotation();
            double scaleX = 1;
            double scaleY = 1;
            var scale = group.GetScale();

            if (scale != null)
            {
                scaleX = scale.X;
                scaleY = scale.Y;
            }

            var db = targetDoc.Database;

            using (var tran = db.TransactionManager.StartTransaction())

            {
                // Open dictionary for reading, check if it contains
                // a definition for the RasterImageDef object already
                bool newImageDef = false;
                ObjectId imageDefId;
                // Image definitions are shared by name in the drawing's image dictionary, which is
                // created if absent. An existing definition with the same file name is reused and
                // not reloaded.
                ObjectId imageDictId = RasterImageDef.GetImageDictionary(db);

                if (imageDictId.IsNull)

                    imageDictId = RasterImageDef.CreateImageDictionary(db);

                var imgDict =
                    (DBDictionary)tran.GetObject(imageDictId,
                                                 OpenMode.ForRead);

                RasterImageDef imgDef;

                try
                {
                    if (imgDict.Contains(imageName))
                    {
                        imageDefId = imgDict.GetAt(imageName);
                        imgDef =
                           (RasterImageDef)tran.GetObject(imageDefId,
                                                          OpenMode.ForWrite);
                    }
                    else
                    {
                        // The raster def isn't in the dictionary, so create it

                        imgDef = new RasterImageDef
                        {
                            SourceFileName = imageFile
                        };

                        try
                        {
                            // A load failure disposes the definition, which has not been added
                            // yet, and returns false without committing the transaction.
                            imgDef.Load();
                        }
                        catch
                        {
                            imgDef.Dispose();
                            return false;
                        }

                        // and add it to the dictionary

                        imgDict.UpgradeOpen();
                        imageDefId = imgDict.SetAt(imageName, imgDef);
                        tran.AddNewlyCreatedDBObject(imgDef, true);
                        newImageDef = true;
                    }


                    using (var bt = tran.GetObject(db.BlockTableId,
                        OpenMode.ForRead) as BlockTable)

                    {
                        using (var btr =
                               tran.GetObject(bt[BlockTableRecord.ModelSpace],
                                   OpenMode.ForWrite) as BlockTableRecord)

                        {
                            using (var rasterImage = new RasterImage())
                            {
                                rasterImage.ImageTransparency = true;
                                rasterImage.ImageDefId = imageDefId;

                                // Width and height are read from the image and multiplied by the
                                // group scale to form the orientation's U and V vectors.
                                var width = rasterImage.ImageWidth;

                                var height = rasterImage.ImageHeight;

                                var uVec = new Vector3d(width * scaleX, 0, 0);
                                var vVec = new Vector3d(0, height * scaleY, 0);

                                var point = new Point3d(image.X * scaleX, image.Y * scaleY, 0);

                                var cs3d = new CoordinateSystem3d(point, uVec, vVec);

                                // After the orientation is set, the image is rotated by the
                                // negated group rotation about 0,0, scaled by multiply, moved by
                                // the group translation times multiply, and then moved back by the
                                // SVG origin times multiply. Example: with rotation 0, multiply 1,
                                // translation (10, 0) and origin (100, 0), an image corner at
                                // (150, 0) ends at (60, 0).
                                rasterImage.Orientation = cs3d;
                                // Add the raster image to the current space
                                rasterImage.TransformBy(Matrix3d.Rotation(-rotation, Vector3d.ZAxis, new Point3d()));
                                rasterImage.TransformBy(Matrix3d.Scaling(multiply, new Point3d()));
                                rasterImage.TransformBy(Matrix3d.Displacement(new Vector3d(translation.X * multiply, translation.Y * multiply, 0)));
                                rasterImage.TransformBy(Matrix3d.Displacement(new Vector3d(-origin.X * multiply, -origin.Y * multiply, 0)));
                                btr.AppendEntity(rasterImage);

                                tran.AddNewlyCreatedDBObject(rasterImage, true);

                                try
                                {
                                    // Errors from enabling reactors are ignored, so the insertion
                                    // still goes ahead.
                                    RasterImage.EnableReactors(true);
                                }
                                catch
                                {
                                }

                                // A newly created definition is disposed once associated; one
                                // opened from the dictionary is left to the transaction.
                                rasterImage.AssociateRasterDef(imgDef);

                                if (newImageDef)
                                {
                                    imgDef.Dispose();
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on every path out of the try, including the early return on a load
                    // failure.
                    imgDict?.Dispose();
                }

                tran.Commit();
            }

            return true;
        }
    }
}
