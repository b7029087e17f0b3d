/*
 * Turns an SVG file into drawing entities in a ZwCAD document. Generate deserializes the file into
 * an Svg, then walks its group tree twice. PreprocessGroup places raster images, counts elements
 * for the progress bar, and creates layers and text styles, recording them by group name.
 * ProcessGroup then uses those records inside one transaction to draw paths, lines, labels, symbol
 * blocks and block references into model space, shifting every point by the SVG origin and
 * multiplying it by the units factor. Parcel paths and labels get their id stored in a "parcel"
 * extension record, and isGenerated tells ShowMessage whether to zoom and report.
 */
using SolveriaTools.Common;
using SolveRia_Common_CS;
using acad_bimtools.Common.Utils;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Windows;
using RasterImageDef = ZwSoft.ZwCAD.DatabaseServices.RasterImageDef;
using static SolveriaTools.Common.DB;
using System.IO;
using acad_bimtools.Cadastre.Objects;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using Color = ZwSoft.ZwCAD.Colors.Color;
using Circle = ZwSoft.ZwCAD.DatabaseServices.Circle;
using Line = ZwSoft.ZwCAD.DatabaseServices.Line;
using Group = acad_bimtools.Cadastre.Objects.Group;
using Path = acad_bimtools.Cadastre.Objects.Path;
using acad_bimtools.Common.Generator;
using Document = ZwSoft.ZwCAD.ApplicationServices.Document;
using acad_bimtools.Common;
using acad_bimtools.Properties;
using System.Diagnostics;

namespace acad_bimtools.Cadastre
{
  public class MapGenerator : BaseGenerator
  {
    /// <summary>
    /// When set, Generate uses this path instead of fileArgs.DownloadFile, so it must be assigned
    /// before Generate runs.
    /// </summary>
    public string SvgFromVfkFile { get; set; }
    /// <summary>
    /// Set to false only when the SVG cannot be deserialized. It is set back to true at the end of
    /// every other Generate call, including one with a null document, and ShowMessage reads it.
    /// </summary>
    bool isGenerated = true;

    public MapGenerator(ExtractedFileArg fileArgs) : base(fileArgs)
    {

    }

    /// <summary>
    /// Stores value as a single DxfCode.Text entry of an Xrecord under name, creating the extension
    /// dictionary if needed. An existing entry with the same name is left unchanged. The record
    /// joins the caller's transaction, so it persists only if the caller commits.
    /// </summary>
    public void AddExtensionDict(Transaction tx, string name, ObjectId entId, string value)
    {
      DBObject obj = tx.GetObject(entId, OpenMode.ForRead);

      if (obj.ExtensionDictionary == ObjectId.Null)
      {
        // The object was opened for read, and creating its extension dictionary modifies it, so it
        // is upgraded for the call and downgraded afterwards.
        obj.UpgradeOpen();
        obj.CreateExtensionDictionary();
        obj.DowngradeOpen();
      }

      DBDictionary extensionDict = tx.GetObject(obj.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
      if (!extensionDict.Contains(name))
      {
        using (Xrecord rec = new Xrecord())
        {
          extensionDict.UpgradeOpen();
          using (ResultBuffer rb = new ResultBuffer())
          {
            rb.Add(new TypedValue((int)DxfCode.Text, value));
            rec.Data = rb;
            extensionDict.SetAt(name, rec);
            tx.AddNewlyCreatedDBObject(rec, true);
          }
        }
      }
    }

    /// <summary>
    /// Reads back what AddExtensionDict stores: the value of the first TypedValue whose code equals
    /// dxfCode in the Xrecord under name. It returns null when there is no extension dictionary, no
    /// such entry or no matching code. It locks the document and uses its own transaction, which is
    /// never committed because it only reads. For example, name "parcel" with DxfCode.Text yields
    /// the stored parcel id string.
    /// </summary>
    public object GetExtensionDict(Document doc, string name, ObjectId entId, DxfCode dxfCode)
    {
      object dictValue = null;
      using (doc.LockDocument())
      {
        using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
        {
          DBObject ent = tx.GetObject(entId, OpenMode.ForRead);
          if (ent.ExtensionDictionary != ObjectId.Null)
          {
            DBDictionary dbDictionary = tx.GetObject(ent.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (dbDictionary.Contains(name))
            {
              ObjectId recId = dbDictionary.GetAt(name);
              Xrecord xrecord = tx.GetObject(recId, OpenMode.ForRead) as Xrecord;
              // The loop stops at the first match, so later values with the same code are never
              // returned.
              var data = xrecord.Data.GetEnumerator();
              while (data.MoveNext())
              {
                TypedValue tv = data.Current;
                if ((DxfCode)tv.TypeCode == dxfCode)
                {
                  dictValue = tv.Value;
                  break;
                }
              }
            }
          }
        }
      }
      return dictValue;
    }

    public override void Generate(Document targetDoc, ProgressForm pf = null, SolveRia_Common_CS.Point2D transformPoint = new SolveRia_Common_CS.Point2D())
    {
      Settings settings = Settings.Default;

      // Override the download file if needed
      if (SvgFromVfkFile != null)
        fileArgs.DownloadFile = SvgFromVfkFile;

      // Vypocet SVG souradnic
      Svg svg = XmlParser.DeserializeElement<Svg>(fileArgs.DownloadFile);

      // With no parsed SVG, nothing is drawn, and ShowMessage will neither zoom nor report.
      if (svg == null)
      {
        isGenerated = false;
        return;
      }

      // With a null document the SVG is parsed but nothing is drawn, yet isGenerated still ends up
      // true.
      if (targetDoc != null)
      {
        // Units scales SVG coordinates into drawing units, and zero is treated as 1 so that
        // geometry does not collapse to a point. For example, with Units 1000 an SVG distance of
        // 1.5 becomes 1500.
        double multiply = svg.Units;
        if (multiply == 0)
          multiply = 1;

        Objects.Point svgOrigin = svg.GetOrigin();
        // Add new origin coordinates
        if (svgOrigin.X != -transformPoint.X && svgOrigin.Y != -transformPoint.Y)
        {
          // Moves the origin by the transform point. With origin (100,200) and transformPoint
          // (10,20), the origin becomes (90,180), so an SVG point at (100,200) lands at (10,20)
          // times multiply. A zero transform point leaves the origin unchanged.
          svgOrigin.X -= transformPoint.X;
          svgOrigin.Y -= transformPoint.Y;
        }

        // Maps a group's layer name to its layer id and color, and the next dictionary maps a text
        // style name to its style id. PreprocessGroup fills both and ProcessGroup only looks them
        // up.
        Dictionary<string, KeyValuePair<ObjectId, Color>> layerDefinitions = new Dictionary<string, KeyValuePair<ObjectId, Color>>();
        Dictionary<string, ObjectId> textStyleDefinitions = new Dictionary<string, ObjectId>();
        // Summed through the recursive preprocessing by ref, then used as the progress maximum.
        int elementCount = 0;

        // The first pass must complete before ProcessGroup, because ProcessGroup indexes the
        // dictionaries by name and would throw for a layer or style that was never registered.
        // Images are placed here in their own committed transactions, before the main transaction
        // opens.
        foreach (Group group in svg.Groups)
        {
          PreprocessGroup(group, svgOrigin, multiply, targetDoc, ref elementCount, layerDefinitions, textStyleDefinitions, settings);
        }

        // The progress maximum counts paths, labels, symbols, uses and lines.
        pf?.SetMaximum(elementCount);
        if (pf != null)
          pf.Format = LocalizationManager.GetString("GenProgress");

        // All vector entities go into this one transaction and are committed only after every
        // group succeeds. An exception outside the per-label catch leaves the transaction
        // uncommitted, so nothing from this pass is kept, while images placed earlier remain.
        using (Transaction tx = targetDoc.Database.TransactionManager.StartTransaction())
        {
          using (BlockTable bt = tx.GetObject(targetDoc.Database.BlockTableId, OpenMode.ForRead) as BlockTable)
          {
            using (BlockTableRecord modelSpace = tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord)
            {

              foreach (Group group in svg.Groups)
              {
                ProcessGroup(group, svgOrigin, multiply, targetDoc, ref elementCount,
                  layerDefinitions, textStyleDefinitions, settings, modelSpace, tx, bt, pf);
              }

              tx.Commit();
            }
          }
        }
      }

      isGenerated = true;
    }

    /// <summary>
    /// Draws one group and, recursively, its child groups into model space within the caller's
    /// transaction. Child groups are drawn before the group's own paths, lines, labels, symbols and
    /// uses, in that order. It reads elementCount but does not change it.
    /// </summary>
    private void ProcessGroup(Group group, Objects.Point svgOrigin, double multiply, Document targetDoc, ref int elementCount,
      Dictionary<string, KeyValuePair<ObjectId, Color>> layerDefinitions, Dictionary<string, ObjectId> textStyleDefinitions,
      Properties.Settings settings, BlockTableRecord modelSpace, Transaction tx, BlockTable bt, ProgressForm pf)
    {
      // Only these two layer names mark entities whose ids are stored as parcel records.
      bool hasParcelId = group.Layer == "BT_text_parcel" || group.Layer == "BT_hranice_parcel";

      // A group without a layer draws onto the current layer with a null color.
      ObjectId layerId = targetDoc.Database.Clayer; //default layer
      Color layerColor = null;
      if (!string.IsNullOrEmpty(group.Layer))
      {
        // This lookup throws if the name was never registered. PreprocessGroup registers every
        // non-empty layer name, including ones it gives the current layer.
        layerId = layerDefinitions[group.Layer].Key;
        layerColor = layerDefinitions[group.Layer].Value;
      }

      ObjectId textStyleId = ObjectId.Null;
      if (!string.IsNullOrEmpty(group.TextStyle))
      {
        // The key is the group's unsuffixed style name, even though the style itself may have been
        // created with a "_mm" or "_m" suffix.
        textStyleId = textStyleDefinitions[group.TextStyle];
      }

      // Process nested groups
      foreach (Group gr in group.Groups)
      {
        // A child with a null layer inherits its parent's name, which is already registered. This
        // happens only in this pass, so during preprocessing the child created no layer of its
        // own. An empty string is not inherited and stays on the current layer.
        if(gr.Layer == null)
        {
          gr.Layer = group.Layer;
        }
        ProcessGroup(gr, svgOrigin, multiply, targetDoc, ref elementCount,
          layerDefinitions, textStyleDefinitions, settings, modelSpace, tx, bt, pf);
      }

      // Paths
      foreach (Path svgPath in group.Paths)
      {

        // The main path's points are kept so that subpaths repeating them exactly are not drawn
        // twice.
        IEnumerable<Objects.Point> pointsMain = svgPath.GetPoints();
        DrawPolyline(group, svgPath, layerColor, svgOrigin, multiply, layerId, modelSpace, tx, targetDoc, hasParcelId);
        // Check the subpaths
        List<Path> subpaths = svgPath.GetSubPaths().ToList();
        if (subpaths.Count > 0)
        {
          foreach (Path subpath in subpaths)
          {
            IEnumerable<Objects.Point> pointsSubpath = subpath.GetPoints();
            if (!AreSame(pointsSubpath, pointsMain))
            {
              DrawPolyline(group, subpath, layerColor, svgOrigin, multiply, layerId, modelSpace, tx, targetDoc, hasParcelId);
            }

          }
        }
        // Progress advances once per path, however many subpaths were drawn.
        pf?.Increment(1);
      }

      // Lines
      foreach (Objects.Line svgLine in group.Lines)
      {
        // Lines get the group's layer but no color of their own.
        using (var dbLine = GetLine(svgLine, svgOrigin, multiply, layerId))
        {
          modelSpace.AppendEntity(dbLine);
          tx.AddNewlyCreatedDBObject(dbLine, true);
        }
        pf?.Increment(1);
      }

      foreach (Objects.Label svgLabel in group.Labels)
      {
        // Each label has its own try, so a failing label is written to the console and the loop
        // continues. Empty or failed labels never increment the progress, even though they were
        // counted in its maximum.
        try
        {
          if (!String.IsNullOrEmpty(svgLabel.Text))
          {
            Database db = targetDoc.Database;
            using (DBText dbLabel = new DBText())
            {
              // Database defaults are applied first so that the explicit style, height and layer
              // set below override them.
              dbLabel.SetDatabaseDefaults(db);
              dbLabel.TextString = svgLabel.Text;

              if (textStyleId != ObjectId.Null)
                dbLabel.TextStyleId = textStyleId;

              // For example, FontSize 2.5 with multiply 1000 gives a text height of 2500.
              dbLabel.Height = svgLabel.FontSize * multiply;
              dbLabel.WidthFactor = settings.WidthFactor;
              dbLabel.LayerId = layerId;
              // Set the position
              dbLabel.Position = new Point3d((svgLabel.X - svgOrigin.X) * multiply, (svgLabel.Y - svgOrigin.Y) * multiply, 0);
              // For any justification other than base-left, the text is placed by AlignmentPoint,
              // so the same point is also assigned there. AdjustAlignment then recomputes the
              // geometry from it.
              dbLabel.Justify = GetAttachmentPoint(svgLabel);
              if (!dbLabel.IsDefaultAlignment)
              {
                dbLabel.AlignmentPoint = new Point3d((svgLabel.X - svgOrigin.X) * multiply, (svgLabel.Y - svgOrigin.Y) * multiply, 0);
              }
              dbLabel.Rotation = svgLabel.GetRotation();
              dbLabel.AdjustAlignment(db);
              ObjectId labelId = modelSpace.AppendEntity(dbLabel);
              tx.AddNewlyCreatedDBObject(dbLabel, true);
              // Only labels on parcel layers that carry an id get the "parcel" record.
              if (hasParcelId && svgLabel.Id != null)
                AddExtensionDict(tx, "parcel", labelId, svgLabel.Id.ToString());

              pf?.Increment(1);
            }
          }

        }
        catch (Exception e)
        {
          Console.WriteLine(e.StackTrace);
        }
      }

      // Symbols
      Objects.Point symbolOrigin = new Objects.Point() { X = 0, Y = 0 };
      // Symbol geometry is stored in the block in its own SVG coordinates with no offset or
      // scaling. Each reference applies multiply through its ScaleFactors instead.
      double scale = 1;
      foreach (Symbol svgSymbol in group.Symbols)
      {
        ObjectId trId = ObjectId.Null;

        // An existing block with the symbol's id is reused as it is, and its contents are not
        // rebuilt from this SVG.
        if (bt.Has(svgSymbol.Id))
          trId = bt[svgSymbol.Id];
        else
        {
          using (BlockTableRecord btr = new BlockTableRecord())
          {
            btr.Name = svgSymbol.Id;
            btr.Comments = svgSymbol.Description;
            btr.Units = UnitsValue.Undefined;
            // The block table was opened for read, so it must be upgraded before a record can be
            // added.
            bt.UpgradeOpen();
            trId = bt.Add(btr);
            tx.AddNewlyCreatedDBObject(btr, true);

            if (svgSymbol.Paths != null)
            {
              foreach (Path svgPath in svgSymbol.Paths)
              {
                // Symbol paths are always created open, whatever their Closed flag says.
                using (var dbPolyline = GetPolyline(svgPath, symbolOrigin, scale, layerId, false))
                {
                  btr.AppendEntity(dbPolyline);
                  tx.AddNewlyCreatedDBObject(dbPolyline, true);
                }
              }
            }

            if (svgSymbol.Circles != null)
            {
              foreach (Objects.Circle svgCircle in svgSymbol.Circles)
              {
                using (var dbCircle = GetCircle(svgCircle, symbolOrigin, scale, layerId))
                {
                  btr.AppendEntity(dbCircle);
                  tx.AddNewlyCreatedDBObject(dbCircle, true);
                }
              }
            }

            if (svgSymbol.Lines != null)
            {
              foreach (Objects.Line svgLine in svgSymbol.Lines)
              {
                using (var dbLine = GetLine(svgLine, symbolOrigin, scale, layerId))
                {
                  btr.AppendEntity(dbLine);
                  tx.AddNewlyCreatedDBObject(dbLine, true);
                }
              }
            }
          }
        }
        pf?.Increment(1);
      }

      // Uses
      foreach (Objects.Use svgUse in group.Uses)
      {
        // A use finds its block by symbol id. It succeeds only if that block already exists in the
        // drawing or was defined earlier in this run; within a group the symbols are processed
        // before the uses. A missing block is reported on the command line and skipped, but
        // progress still advances.
        if (bt.Has(svgUse.GetSymbolId()))
        {
          using (BlockReference br = new BlockReference(GetTransformedPoint3d(svgUse.GetPosition(),
            svgOrigin, multiply), bt[svgUse.GetSymbolId()]))
          {
            br.LayerId = layerId;
            br.Rotation = svgUse.GetRotation();
            // X and Y are scaled by multiply to match the scaled positions, and Z stays 1.
            br.ScaleFactors = new Scale3d(multiply, multiply, 1);

            modelSpace.AppendEntity(br);
            tx.AddNewlyCreatedDBObject(br, true);
          }
        }
        else
        {
          targetDoc.Editor.WriteMessage("\nMissingSymbol:" + svgUse.GetSymbolId());
        }
        pf?.Increment(1);
      }
    }

    /// <summary>
    /// First pass over a group and its children: it places images, adds the group's element counts
    /// to elementCount, creates the layer and text style, and registers them by name. Registration
    /// happens before recursing into children.
    /// </summary>
    private void PreprocessGroup(Group group, Objects.Point svgOrigin, double multiply, Document targetDoc, ref int elementCount,
      Dictionary<string, KeyValuePair<ObjectId, Color>> layerDefinitions, Dictionary<string, ObjectId> textStyleDefinitions,
      Settings settings)
    {
      // Each image is placed and committed on its own. A failure is reported on the active
      // document's editor, which is not necessarily targetDoc.
      if (group.Images.Count > 0)
      {
        foreach (SvgImage image in group.Images)
        {
          if (image.ImageFilePathExists)
          {
            bool retval = PlaceImage(image, group, svgOrigin, multiply, targetDoc);
            if (!retval)
              Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nCannot insert orthomap image!");
          }
        }
      }

      // Elementy count pro progress bar
      elementCount += group.Paths.Count;

      // Elementy Labels
      elementCount += group.Labels.Count;

      // Elementy Symbols
      elementCount += group.Symbols.Count;

      // Elementy Uses
      elementCount += group.Uses.Count;

      // Elementy Lines
      elementCount += group.Lines.Count;


      //Create layer
      ObjectId layerId = ObjectId.Null;
      Color color = null;

      // A layer is created only when both a name and a color are given. The color is "r,g,b" in
      // decimal, for example "255,128,0". Fewer than three parts or a value outside 0–255 throws
      // here, and no catch handles it, which aborts Generate.
      if (!string.IsNullOrEmpty(group.Layer) && !string.IsNullOrEmpty(group.Color))
      {
        string[] rgb = group.Color.Split(',');
        color = Color.FromRgb(Convert.ToByte(rgb[0]), Convert.ToByte(rgb[1]), Convert.ToByte(rgb[2]));
        layerId = CreateLayer(targetDoc, group.Layer, color, (LineWeight)group.LineWeight);
      }
      else
      {
        // A named layer without a color is registered with the current layer's id and a null
        // color.
        layerId = targetDoc.Database.Clayer;
      }

      // The first group to use a layer name wins. A later group with the same name still calls
      // CreateLayer, but its result is not stored.
      if (!string.IsNullOrEmpty(group.Layer) && !layerDefinitions.ContainsKey(group.Layer))
      {
        layerDefinitions.Add(group.Layer, new KeyValuePair<ObjectId, Color>(layerId, color));
      }

      ObjectId textStyleId = ObjectId.Null;
      if (!string.IsNullOrEmpty(group.TextStyle))
      {
        string textstyle = group.TextStyle;
        // The style name suffix follows the units factor: 1000 adds "_mm", 1 adds "_m", and any
        // other factor keeps the plain name. The style height is FontSize times multiply.
        if (multiply == 1000)
          textstyle = group.TextStyle + "_mm";
        if (multiply == 1)
          textstyle = group.TextStyle + "_m";
        textStyleId = styleManager.CreateTextStyle(targetDoc, textstyle, group.FontSize * multiply, settings.Font, group.IsBold, group.IsItalic, settings.WidthFactor, 0);
      }

      // As with layers, the first style registered under a name is kept.
      if (!string.IsNullOrEmpty(group.TextStyle) && !textStyleDefinitions.ContainsKey(group.TextStyle))
      {
        textStyleDefinitions.Add(group.TextStyle, textStyleId);
      }

      foreach (Group gr in group.Groups)
        PreprocessGroup(gr, svgOrigin, multiply, targetDoc, ref elementCount, layerDefinitions, textStyleDefinitions, settings);
    }

    /// <summary>
    /// Compares the two sequences point by point, in order, with exact coordinate equality.
    /// Different lengths give false, and two empty sequences count as the same.
    /// </summary>
    private bool AreSame(IEnumerable<Objects.Point> pointsSubpath, IEnumerable<Objects.Point> points)
    {
      var a1 = pointsSubpath.ToArray();
      var a2 = points.ToArray();
      if (a1.Length == a2.Length)
      {
        for (int i = 0; i < a1.Length; i++)
        {
          if (a1[i].X != a2[i].X || a1[i].Y != a2[i].Y)
          {
            return false;
          }
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Adds one vertex per path point, in order, with no bulge or width, after shifting and scaling
    /// each point. A path with no points yields a polyline with no vertices. The caller appends it
    /// and owns it.
    /// </summary>
    private Polyline GetPolyline(Path path, Objects.Point svgOrigin, double multiply, ObjectId layerId, bool closed = true)
    {
      Polyline pline = new Polyline();
      int vertex = 0;
      IEnumerable<Objects.Point> points = path.GetPoints();
      foreach (Objects.Point p in points)
      {
        pline.AddVertexAt(vertex, GetTransformedPoint2d(p, svgOrigin, multiply), 0, 0, 0);
        vertex++;
      }
      pline.Closed = closed;
      pline.LayerId = layerId;

      return pline;
    }

    private Circle GetCircle(Objects.Circle circle, Objects.Point svgOrigin, double multiply, ObjectId layerId)
    {
      Circle circleEntity = new Circle();
      circleEntity.Center = GetTransformedPoint3d(circle.GetCenter(), svgOrigin, multiply);
      // The radius is neither offset nor multiplied, which matches the only use here: symbol
      // geometry built with scale 1.
      circleEntity.Radius = circle.R;
      circleEntity.Normal = new Vector3d(0, 0, 1);
      circleEntity.LayerId = layerId;

      return circleEntity;
    }

    private Line GetLine(Objects.Line line, Objects.Point svgOrigin, double multiply, ObjectId layerId)
    {
      Line lineEntity = new Line();
      lineEntity.StartPoint = GetTransformedPoint3d(line.GetPoint1(), svgOrigin, multiply);
      lineEntity.EndPoint = GetTransformedPoint3d(line.GetPoint2(), svgOrigin, multiply);
      lineEntity.LayerId = layerId;
      return lineEntity;
    }

    /// <summary>
    /// Builds the path's polyline, colors it, appends it to model space and, for parcel layers,
    /// stores the path id on it.
    /// </summary>
    private void DrawPolyline(Group group, Path path, Color clr, Objects.Point svgOrigin, double multiply, ObjectId layerId,
      BlockTableRecord modelSpace, Transaction tx, Document targetDoc, bool hasParcelId)
    {
      using (Polyline pline = GetPolyline(path, svgOrigin, multiply, layerId, path.Closed))
      {
        Color styleColor = GetColorFromStyle(path.Style);
        // The group's layer color is used only if the new polyline reports no color. Otherwise a
        // stroke color parsed from the path style replaces it, and an unparseable style leaves the
        // polyline's default color.
        if (pline.Color == null)
          pline.Color = clr;
        else if (styleColor != null)
          pline.Color = styleColor;

        ObjectId entId = modelSpace.AppendEntity(pline);
        tx.AddNewlyCreatedDBObject(pline, true);
        if (hasParcelId && path.Id != null)
          AddExtensionDict(tx, "parcel", entId, path.Id.ToString());
      }
    }

    /// <summary>
    /// Returns null for a null style, a style with no stroke property, or a value too short to hold
    /// six hex digits, for example "#f80". Any exception is swallowed. Invalid hex digits parse to
    /// 0 rather than failing.
    /// </summary>
    private Color GetColorFromStyle(string style)
    {
      try
      {
        var splitted = style.Split(';');
        foreach (string item in splitted)
        {
          // The item whose property is "stroke" gives the color: the six hex digits after '#' are
          // split into red, green and blue, for example "stroke:#ff8000" gives 255, 128, 0.
          if (item.Split(':')[0].Trim().Equals("stroke", StringComparison.OrdinalIgnoreCase))
          {
            var s = item.Split('#');
            int.TryParse(s[1].Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int r);
            int.TryParse(s[1].Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int g);
            int.TryParse(s[1].Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int b);
            return Color.FromRgb((byte)r, (byte)g, (byte)b);
          }
        }
      }
      catch (Exception)
      {
      }
      return null;
    }

    /// <summary>
    /// Shifts a point by the origin and then scales it. With origin (10,20) and multiply 1000, the
    /// point (11,20.5) becomes (1000,500).
    /// </summary>
    private Point2d GetTransformedPoint2d(Objects.Point pCoord, Objects.Point svgOrigin, double multiply)
    {
      return new Point2d((pCoord.X - svgOrigin.X) * multiply, (pCoord.Y - svgOrigin.Y) * multiply);
    }

    private Point3d GetTransformedPoint3d(Objects.Point pCoord, Objects.Point svgOrigin, double multiply)
    {
      return new Point3d((pCoord.X - svgOrigin.X) * multiply, (pCoord.Y - svgOrigin.Y) * multiply, 0);
    }

    /// <summary>
    /// Only after a successful generation does it queue a zoom to extents on the command line and
    /// print the completion message.
    /// </summary>
    public override void ShowMessage(Document targetDoc)
    {
      if (isGenerated)
      {
        targetDoc.SendStringToExecute("_zoom m ", true, false, false);
        targetDoc.Editor.WriteMessage("\n" + LocalizationManager.GetString("MsgCadastreDone") + "\n");
      }
    }

    /// <summary>
    /// Joins the horizontal and vertical anchor words, so "middle" with "hanging" gives TopCenter.
    /// Matching is case-sensitive, and any other combination, including null anchors, falls back to
    /// BaseLeft.
    /// </summary>
    private AttachmentPoint GetAttachmentPoint(Objects.Label label)
    {
      string labelAlignment = label.HorizontalAnchor + label.VerticalAnchor;
      switch (labelAlignment)
      {
        case "startbaseline": return AttachmentPoint.BaseLeft;
        case "middlebaseline": return AttachmentPoint.BaseCenter;
        case "endbaseline": return AttachmentPoint.BaseRight;
        case "startmiddle": return AttachmentPoint.MiddleLeft;
        case "middlemiddle": return AttachmentPoint.MiddleCenter;
        case "endmiddle": return AttachmentPoint.MiddleRight;
        case "starthanging": return AttachmentPoint.TopLeft;
        case "middlehanging": return AttachmentPoint.TopCenter;
        case "endhanging": return AttachmentPoint.TopRight;
      }
      return AttachmentPoint.BaseLeft;
    }

    /// <summary>
    /// Places SVG images into the drawing.
    /// </summary>
    /// <returns>Returns false if the image cannot be found or could not be loaded, otherwise true.</returns>
    protected bool PlaceImage(SvgImage image, Group group, Objects.Point origin, double multiply, Document targetDoc)
    {
      string orgFilepath = image.ImageFilePath;
      string imageFile = image.ImageFile;
      // Cadastre:
      //  Image file must be placed in the same directory as the currently opened document
      string insertFilepath = orgFilepath;
      try
      {
        // For a drawing that has been saved, the image file is moved next to it and the definition
        // refers to it by the relative path ".\file". Any exception is swallowed. If the move
        // fails, insertFilepath already names the new location, so the existence check below
        // decides whether placement continues.
        FileInfo fi = new FileInfo(targetDoc.Name);
        string dir = fi.Directory.ToString();
        // If the target document name starts with "Drawing" then it wasn't opened or saved
        if (!targetDoc.Name.StartsWith("Drawing"))
        {
          insertFilepath = dir + "\\" + imageFile;

          // Move file into the target document directory
          File.Move(orgFilepath, insertFilepath);
          // The relative path lets the image definition resolve against the drawing's folder.
          orgFilepath = @".\" + imageFile;
        }
      }
      catch
      {
        // Pass
      }

      // Zpracuje skupinu obrazku
      // Nacte obrazek
      if (!File.Exists(insertFilepath))
      {
        return false;
      }

      // A group with no translation uses a fresh Point instead.
      Objects.Point tr = group.GetTranslation();
      if (tr == null)
        tr = new Objects.Point();

      // Zpracovani scale
      double rotation = group.GetRotation();

      // With no scale on the group, the factor is 1.
      double scaleX = 1;
      // With no scale on the group, both factors stay 1.
      double scaleY = 1;
      Objects.Point scale = group.GetScale();
      if (scale != null)
      {
        scaleX = scale.X;
        scaleY = scale.Y;
      }

      //  Obtaining a Handle on the Raster Image Dictionary Object
      Database db = targetDoc.Database;
      {
        using (Transaction tx = db.TransactionManager.StartTransaction())
        {
          RasterImageDef imgDef = null;
          bool disposeImgDef = false;
          ObjectId rasterId;
          // The image dictionary is created the first time an image is placed in a drawing.
          ObjectId rasterDictId = RasterImageDef.GetImageDictionary(db);
          if (rasterDictId.IsNull)
          {
            rasterDictId = RasterImageDef.CreateImageDictionary(db);
          }
          DBDictionary rasterDict = tx.GetObject(rasterDictId, OpenMode.ForRead) as DBDictionary;

          //  add RasterImageDef to the symbol table
          try
          {
            // Definitions are matched by file name only, so a different file with the same name
            // reuses the existing definition.
            if (rasterDict.Contains(imageFile))
            {
              rasterId = rasterDict.GetAt(imageFile);
              imgDef = tx.GetObject(rasterId, OpenMode.ForWrite) as RasterImageDef;
            }
            else
            {
              imgDef = new RasterImageDef();
              imgDef.SourceFileName = orgFilepath;
              try
              {
                // If the image cannot be loaded, the function returns false before commit, and the
                // transaction is discarded when it is disposed.
                imgDef.Load();
              }
              catch
              {
                imgDef.Dispose();
                return false;
              }
              rasterDict.UpgradeOpen();
              rasterId = rasterDict.SetAt(imageFile, imgDef);
              tx.AddNewlyCreatedDBObject(imgDef, true);
              // Only a definition created here is disposed after use. A reused one was opened
              // through the transaction.
              disposeImgDef = true;
            }

            // Insert Raster Image
            using (BlockTable bt = tx.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable)
            {
              using (BlockTableRecord btr = tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord)
              {
                using (RasterImage img = new RasterImage())
                {
                  img.ImageTransparency = true;
                  img.ImageDefId = rasterId;

                  // The image width and height in pixels, times the group's X and Y scale, make one
                  // pixel equal one drawing unit before the transforms below.
                  double pxSizeX = img.ImageWidth;
                  double pxSizeY = img.ImageHeight;


                  var xVector = new Vector3d(pxSizeX * scaleX, 0, 0);//Вектор от левого-нижнего угла картинки до точки, указанной в качестве начала вставки картинки. Всегда перпендикулярен yVector.
                  var yVector = new Vector3d(0, pxSizeY * scaleY, 0);//Вектор от левого-нижнего угла картинки до точки, указанной в качестве начала вставки картинки. Всегда перпендикулярен xVector.

                  // The corner is scaled by the group's scale but not yet translated, because
                  // translation and origin shift are applied by the transforms below.
                  Point3d imageLeftDownPosition = new Point3d(image.X * scaleX, image.Y * scaleY, 0);//положение левого нижнего угла картинки. Либо в абсолютных координатах чертежа, либо относительно блока (если вставляешь референс в блок)

                  CoordinateSystem3d imageCoordinateSystem = new CoordinateSystem3d(imageLeftDownPosition, xVector, yVector);

                  // The transforms below apply in this order: rotation about the world origin,
                  // scaling by multiply, the group translation times multiply, then the negative
                  // origin times multiply. For example, a corner at (0,0) with scale 1, rotation
                  // 0, translation (50,60), origin (10,20) and multiply 1 ends at (40,40).
                  img.Orientation = imageCoordinateSystem;

                  //Повернуть
                  img.TransformBy(Matrix3d.Rotation(-rotation, Vector3d.ZAxis, new Point3d()));
                  //Масштабировать
                  img.TransformBy(Matrix3d.Scaling(multiply, new Point3d()));
                  //Переместить
                  img.TransformBy(Matrix3d.Displacement(new Vector3d(tr.X * multiply, tr.Y * multiply, 0)));
                  //Переместить
                  img.TransformBy(Matrix3d.Displacement(new Vector3d(-origin.X * multiply, -origin.Y * multiply, 0)));

                  btr.AppendEntity(img);
                  tx.AddNewlyCreatedDBObject(img, true);

                  try
                  {
                    // An exception here is ignored, so placement continues either way.
                    RasterImage.EnableReactors(true);
                  }
                  catch
                  {
                    // Skip if already true
                  }

                  // The definition is associated after the image has been added to the database.
                  img.AssociateRasterDef(imgDef);

                  if (disposeImgDef)
                    imgDef.Dispose();
                }
              }
            }
          }
          finally
          {
            // The dictionary is disposed in every case, including the early return after a failed
            // load.
            rasterDict?.Dispose();
          }
          // Commits only when everything before it succeeded, and any exception leaves the image
          // out of the drawing.
          tx.Commit();
        }

      }
      return true;
    }
  }
}
